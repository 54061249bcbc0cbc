// Pelnoren stream resolver, injected by BrowserConnections.Resolve into a title's play page (Site + slug + "?play=true").
// It assumes the page's player asks the site for JSON answers that carry a `sources` array (entries with url or file, and label or quality)
// beside subtitles or tracks, and that the page offers its servers as elements with data-server, the playing one marked active.
(function () {
  var requested = window.__pelnorenNativeRequestedServer || '';
  window.__pelnorenNativeBundles = [];
  function text(value) { return value == null ? '' : String(value); }
  function absolute(address) { try { return new URL(text(address), location.href).href; } catch (e) { return ''; } }
  function take(data) {
    if (!data || typeof data !== 'object' || !Array.isArray(data.sources)) return;
    var tracks = data.subtitles || data.tracks || data.captions || [];
    var bundle = {
      sources: data.sources.map(function (s) { return { url: absolute(s.url || s.file || s.src), label: text(s.label || s.quality || 'Auto') }; }).filter(function (s) { return s.url; }),
      subtitles: (Array.isArray(tracks) ? tracks : []).filter(function (t) { return !t.kind || t.kind === 'captions' || t.kind === 'subtitles'; })
        .map(function (t) { return { url: absolute(t.url || t.file || t.src), label: text(t.label || t.language || t.lang), language: text(t.language || t.lang || t.srclang || t.label) }; })
        .filter(function (t) { return t.url; })
    };
    window.__pelnorenNativeBundles.push(bundle);
    window.__pelnorenNativeTracks = bundle;
  }
  function read(body) { try { take(JSON.parse(body)); } catch (e) { } }
  var fetchOriginal = window.fetch;
  window.fetch = function () {
    return fetchOriginal.apply(this, arguments).then(function (response) {
      if ((response.headers.get('content-type') || '').indexOf('json') >= 0) response.clone().text().then(read, function () { });
      return response;
    });
  };
  var sendOriginal = XMLHttpRequest.prototype.send;
  XMLHttpRequest.prototype.send = function () {
    this.addEventListener('load', function () {
      if ((this.getResponseHeader('content-type') || '').indexOf('json') < 0) return;
      if (this.responseType === 'json') take(this.response); else if (this.responseType === '' || this.responseType === 'text') read(this.responseText);
    });
    return sendOriginal.apply(this, arguments);
  };
  function choices() { return Array.prototype.slice.call(document.querySelectorAll('[data-server]')); }
  function active(choice) {
    return choice.classList.contains('active') || choice.getAttribute('aria-selected') === 'true' || choice.getAttribute('aria-pressed') === 'true' || choice.hasAttribute('data-active');
  }
  window.__pelnorenNativeServerInfo = function () {
    var seen = {}, servers = [], current = '';
    choices().forEach(function (choice) {
      var name = choice.getAttribute('data-server');
      if (!name || seen[name]) return;
      seen[name] = true;
      servers.push({ name: name, label: (choice.textContent || '').trim() || name });
      if (active(choice)) current = name;
    });
    return { servers: servers, server: current };
  };
  if (!requested) return;
  var timer = setInterval(function () {
    var choice = choices().filter(function (c) { return c.getAttribute('data-server') === requested; })[0];
    if (!choice) return;
    clearInterval(timer);
    if (active(choice)) window.__pelnorenNativeDefaultRequested = true;
    choice.click();
    window.__pelnorenNativeServerChosen = requested;
  }, 250);
})();
