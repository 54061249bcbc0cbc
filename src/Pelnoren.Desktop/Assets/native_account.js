// Pelnoren account bridge, injected by BrowserConnections.Account into its blank page on the site's origin.
// It assumes the account API at window.__pelnorenAccountBase keeps its session in the site's cookies and answers each call,
// on success and failure alike, with JSON: the account snapshot {signedIn, email, profiles:[{id, name}], profile}, or {error}.
(function () {
  var plain = 'The account service could not be reached. Please retry.';
  function deviceId() {
    var key = 'pelnorenNativeDevice', random = localStorage.getItem(key);
    if (!random) { random = crypto.randomUUID(); localStorage.setItem(key, random); }
    return window.__pelnorenNativeDevicePrefix + random;
  }
  async function call(path, body) {
    var options = { credentials: 'include', headers: { Accept: 'application/json' } };
    if (body) { options.method = 'POST'; options.headers['Content-Type'] = 'application/json'; options.body = JSON.stringify(body); }
    var response = await fetch(window.__pelnorenAccountBase + path, options), data = null;
    try { data = await response.json(); } catch (e) { }
    if (!response.ok || !data) throw { service: (data && (data.error || data.message)) || plain };
    return data;
  }
  window.__pelnorenAccountRequest = async function (request) {
    var args = request.args || {}, answer;
    try {
      var snapshot = request.action === 'login' ? await call('/login', { email: args.email, password: args.password, device: { id: deviceId(), name: window.__pelnorenNativeDeviceName } })
        : request.action === 'logout' ? await call('/logout', { device: deviceId() })
        : request.action === 'profile' ? await call('/profile', { profile: args.profile })
        : await call('/session');
      answer = { id: request.id, ok: true, snapshot: snapshot };
    } catch (error) {
      answer = { id: request.id, ok: false, error: (error && error.service) || plain };
    }
    window.pelnorenAccountBridge.postMessage(JSON.stringify(answer));
  };
})();
