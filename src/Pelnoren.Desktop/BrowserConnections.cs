/*
 * Drives offscreen WebView2 browsers hosted in a transparent window placed far off screen. Account
 * calls go through one long-lived browser that loads a blank page served locally. An injected
 * script in that page handles each request and posts a JSON reply, which is matched by id to a
 * waiting task. Resolve creates a throwaway browser for each call and loads a title page with an
 * injected resolver script. It captures successful HTTPS .m3u8 responses and, once the page
 * reports the requested server, returns the highest-resolution playlist with its headers, cookies
 * and track data. Both paths share one lazily created browser environment and the hidden host
 * window.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Catalog=Pelnoren.Core.Catalog;
using PelnorenConfig=Pelnoren.Core.PelnorenConfig;
using Security=Pelnoren.Core.Security;
using Json=Pelnoren.Core.Json;
using ResolvedStream=Pelnoren.Core.ResolvedStream;

namespace Pelnoren.Desktop;

public sealed class BrowserConnections(Grid visibleHost):IDisposable
{
    private static string AccountUrl=>Catalog.Site+"/__pelnoren_desktop_account";
    private readonly Grid host=new();
    private Window?hiddenWindow;
    private WebView2?accountControl;
    private Task?accountInitialization;
    /// <summary>
    /// Lets one account call run at a time, which also serializes initialization and the reset
    /// after a failed initialization.
    /// </summary>
    private readonly SemaphoreSlim accountGate=new(1);
    /// <summary>
    /// Pending account replies keyed by request id; an entry is completed by WebMessageReceived and
    /// always removed in Account's finally block.
    /// </summary>
    private readonly Dictionary<int,TaskCompletionSource<JsonElement>> accountRequests=[];
    /// <summary>
    /// Created once and shared, so every browser uses the same "Browser" user-data folder under
    /// DataDirectory and therefore the same cookies and login state.
    /// </summary>
    private Task<CoreWebView2Environment>?environment;
    /// <summary>
    /// Incremented before use, so the first id is 1 and an id of 0 in Account's finally block means
    /// no request was registered.
    /// </summary>
    private int requestId;
    private bool disposed;

    /// <summary>
    /// Lazily creates the single account browser and attaches it to the hidden host. After a failed
    /// initialization accountControl is set back to null, so the next access builds a fresh
    /// control.
    /// </summary>
    private WebView2 accountBrowser
    {
        get
        {
            EnsureHost();
            if(accountControl is not null)return accountControl;
            accountControl=new(){Width=1280,Height=720,Focusable=false,IsHitTestVisible=false};
            host.Children.Add(accountControl);
            return accountControl;
        }
    }

    private void EnsureHost()
    {
        if(disposed)throw new ObjectDisposedException(nameof(BrowserConnections));
        // The window is created only once; later calls reuse it. After Dispose the check above
        // throws instead.
        if(hiddenWindow is not null)return;
        // The window is off screen, fully transparent, left out of the taskbar and not activated,
        // so it never takes focus. Because it is owned by the main window, it closes along with
        // it.
        hiddenWindow=new(){Width=1280,Height=720,Left=-10000,Top=-10000,Opacity=0,ShowInTaskbar=false,ShowActivated=false,WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.Manual,Content=host,Owner=Application.Current.MainWindow,Focusable=false,IsHitTestVisible=false};
        hiddenWindow.Show();
    }

    /// <summary>
    /// The ??= operator means CreateAsync runs only once. The autoplay switch lets the page start
    /// media without a user gesture.
    /// </summary>
    private Task<CoreWebView2Environment> EnvironmentTask()=>environment??=CoreWebView2Environment.CreateAsync(null,Path.Combine(App.DataDirectory,"Browser"),new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));

    /// <summary>
    /// Turns off context menus, dev tools, host objects and error pages, and mutes audio. Every
    /// popup, permission request and download is refused.
    /// </summary>
    private static void Restrict(CoreWebView2 core)
    {
        core.Settings.AreDefaultContextMenusEnabled=false;core.Settings.AreDevToolsEnabled=false;core.Settings.IsStatusBarEnabled=false;
        core.Settings.AreHostObjectsAllowed=false;core.Settings.IsBuiltInErrorPageEnabled=false;core.IsMuted=true;
        core.NewWindowRequested+=(_,e)=>e.Handled=true;
        core.PermissionRequested+=(_,e)=>e.State=CoreWebView2PermissionState.Deny;
        core.DownloadStarting+=(_,e)=>e.Cancel=true;
    }

    private async Task InitializeAccount()
    {
        WebView2 browser=accountBrowser;
        await browser.EnsureCoreWebView2Async(await EnvironmentTask());
        CoreWebView2 core=accountBrowser.CoreWebView2;
        Restrict(core);
        // Only AccountUrl may load in this browser; every other navigation is cancelled.
        core.NavigationStarting+=(_,e)=>e.Cancel=e.Uri!=AccountUrl;
        core.AddWebResourceRequestedFilter(AccountUrl,CoreWebView2WebResourceContext.Document);
        // The filter and handler answer AccountUrl with an empty HTML document built in memory, so
        // the page never reaches the network. no-store keeps it out of the cache.
        core.WebResourceRequested+=(_,e)=>{if(e.Request.Uri==AccountUrl)e.Response=core.Environment.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes("<!doctype html><html><head><meta charset='utf-8'></head><body></body></html>")),200,"OK","Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");};
        core.WebMessageReceived+=(_,e)=>{if(disposed||e.Source!=AccountUrl)return;
            try{using JsonDocument document=JsonDocument.Parse(e.TryGetWebMessageAsString());JsonElement data=document.RootElement;
                // Remove both looks up and unregisters the id. A reply whose caller has already
                // timed out or been cancelled is dropped here.
                if(!accountRequests.Remove((int)Json.Number(data,"id"),out TaskCompletionSource<JsonElement>?pending))return;
                // Clone is needed because the JsonDocument is disposed when the handler returns;
                // the original element would become unusable.
                if(Json.Get(data,"ok").ValueKind==JsonValueKind.True)pending.TrySetResult(Json.Get(data,"snapshot").Clone());
                else pending.TrySetException(new InvalidOperationException(Json.Text(data,"error","Account connection failed.")));
            }catch(JsonException){}catch(ArgumentException){}};
        // Serializing the strings gives quoted, escaped JavaScript literals that can be embedded
        // in the script.
        string accountUrlJson=JsonSerializer.Serialize(AccountUrl),accountBaseJson=JsonSerializer.Serialize(PelnorenConfig.Account);
        string accountApiScript=await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory,"Assets","native_account.js"));
        // The script runs only in the top frame at exactly AccountUrl. Its bridge forwards
        // postMessage to chrome.webview, and those messages arrive at the WebMessageReceived
        // handler above.
        string accountScript="if(window.top===window && location.href==="+accountUrlJson+"){window.__pelnorenAccountBase="+accountBaseJson+";window.__pelnorenNativeDeviceName='Pelnoren Windows Desktop';window.__pelnorenNativeDevicePrefix='pelnoren-desktop-';window.pelnorenAccountBridge={postMessage:function(v){chrome.webview.postMessage(v);}};\n"+accountApiScript+"\n}";
        await core.AddScriptToExecuteOnDocumentCreatedAsync(accountScript);
        // Continuations run asynchronously, so awaiting code does not run inside the WebView2
        // event callback.
        TaskCompletionSource loaded=new(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<CoreWebView2NavigationCompletedEventArgs> completed=(_,e)=>{if(core.Source!=AccountUrl)return;if(e.IsSuccess)loaded.TrySetResult();else loaded.TrySetException(new InvalidOperationException("Account connection could not initialize."));};
        core.NavigationCompleted+=completed;
        core.Navigate(AccountUrl);
        // Initialization fails with a TimeoutException after 20 seconds. Either way, the finally
        // block detaches the completion handler.
        try{await loaded.Task.WaitAsync(TimeSpan.FromSeconds(20));}
        finally{core.NavigationCompleted-=completed;}
    }

    public async Task<JsonElement> Account(string action="read",object? args=null,CancellationToken ct=default)
    {
        if(action is not "read" and not "login" and not "logout" and not "profile")throw new ArgumentException("Unsupported account action.");
        await accountGate.WaitAsync(ct);int id=0;
        try
        {
            if(disposed) throw new ObjectDisposedException(nameof(BrowserConnections));
            // If the caller cancels while initialization is still running, the filter is false, so
            // the running task is kept for the next call. If initialization itself failed, the
            // task, the environment and the browser control are discarded before rethrowing, so
            // the next call starts from scratch.
            try{await (accountInitialization ??= InitializeAccount()).WaitAsync(ct);}
            catch when(accountInitialization is {IsCompleted:true}){accountInitialization=null;environment=null;if(accountControl is not null){host.Children.Remove(accountControl);accountControl.Dispose();accountControl=null;}throw;}
            TaskCompletionSource<JsonElement> result=new(TaskCreationOptions.RunContinuationsAsynchronously);
            id=++requestId;accountRequests[id]=result;
            // For example, a default read with id 3 becomes {"id":3,"action":"read","args":{}}.
            string request=JsonSerializer.Serialize(new{id,action,args=args??new{}});
            // void 0 makes the script's result undefined; the real reply arrives later as a web
            // message.
            await accountBrowser.CoreWebView2.ExecuteScriptAsync("window.__pelnorenAccountRequest("+request+");void 0;");
            // A reply must arrive within 75 seconds, and the caller's token can end the wait
            // sooner.
            return await result.Task.WaitAsync(TimeSpan.FromSeconds(75),ct);
        }
        finally
        {
            // Runs after a reply, a timeout or a cancellation. Removing id 0 does nothing when no
            // request was registered.
            accountRequests.Remove(id);accountGate.Release();
        }
    }

    public async Task<ResolvedStream> Resolve(string slug,string server,Action<string>progress,CancellationToken ct)
    {
        if(!Security.TitlePath(slug))throw new ArgumentException("Invalid playback title.");
        using CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        CancellationToken token=deadline.Token;
        EnsureHost();
        WebView2 browser=new(){Width=1280,Height=720,IsHitTestVisible=false,Focusable=false};
        host.Children.Add(browser);
        // Maps each captured playlist URL to the request headers copied from it. Capturing the
        // same URL again overwrites its entry.
        Dictionary<string,Dictionary<string,string>>pending=new();
        DateTime lastCapture=DateTime.UtcNow;
        // The page is the site address plus the slug, with ?play=true appended.
        string page=Catalog.Site+slug+"?play=true";
        try
        {
            await browser.EnsureCoreWebView2Async(await EnvironmentTask());
            token.ThrowIfCancellationRequested();
            CoreWebView2 core=browser.CoreWebView2;
            Restrict(core);
            // Only URLs accepted by Security.Site may be navigated to.
            core.NavigationStarting+=(_,e)=>e.Cancel=!Security.Site(e.Uri);
            core.WebResourceResponseReceived+=(_,e)=>{
                // A response is kept only if it has a 2xx status, passes the HTTPS check, and its
                // path ends in .m3u8 in any letter case. The query string is not part of
                // AbsolutePath.
                if(token.IsCancellationRequested||e.Response.StatusCode is <200 or >=300||!Security.Https(e.Request.Uri)||!new Uri(e.Request.Uri).AbsolutePath.EndsWith(".m3u8",StringComparison.OrdinalIgnoreCase))return;
                Dictionary<string,string>headers=new(StringComparer.OrdinalIgnoreCase);
                foreach(string header in new[]{"Referer","Origin","User-Agent","Cookie"})if(e.Request.Headers.Contains(header))headers[header]=e.Request.Headers.GetHeader(header);
                // The map is kept to at most 12 entries by dropping the first key in enumeration
                // order. lastCapture marks the newest capture.
                pending[e.Request.Uri]=headers;while(pending.Count>12)pending.Remove(pending.Keys.First());lastCapture=DateTime.UtcNow;};

            string serverJson=JsonSerializer.Serialize(server);
            string resolverSource=await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory,"Assets","native_resolver.js"),token);
            // The resolver runs only in the top frame and only on the two site origins.
            string script="if(window.top===window && (location.origin==='https://www.pelnoren.sx'||location.origin==='https://pelnoren.sx')){window.__pelnorenNativeRequestedServer="+serverJson+";\n"+resolverSource+"\n}";
            await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
            core.Navigate(page);progress("Finding a stream on Pelnoren…");

            while(true)
            {
                // Polls every 250 ms; the deadline token ends the delay with
                // OperationCanceledException.
                await Task.Delay(250,token);
                if(pending.Count==0)continue;
                // ExecuteScriptAsync returns the script result JSON-encoded. Because that result
                // is itself a JSON string, it is deserialized once to a string and then parsed
                // below.
                string? selection=JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync("JSON.stringify({chosen:window.__pelnorenNativeServerChosen||'',acceptDefault:!!window.__pelnorenNativeDefaultRequested,bundles:window.__pelnorenNativeBundles||[],tracks:window.__pelnorenNativeTracks||{},info:window.__pelnorenNativeServerInfo?window.__pelnorenNativeServerInfo():{}})"));
                if(selection is null)continue;
                using JsonDocument document=JsonDocument.Parse(selection);JsonElement data=document.RootElement;
                JsonElement[]bundles=Json.Array(Json.Get(data,"bundles")).ToArray();
                HashSet<string>advertised=bundles.SelectMany(b=>Json.Array(Json.Get(b,"sources"))).Select(s=>Json.Text(s,"url")).ToHashSet();
                bool requestedReady=server.Length==0||Json.Text(data,"chosen")==server;
                // With no requested server, every captured URL is a candidate. With a requested
                // server, the page must first report it as chosen. Then every URL qualifies if the
                // page accepted the default; otherwise only URLs listed in some bundle's sources
                // qualify.
                string[]candidates=pending.Keys.Where(url=>requestedReady&&(server.Length==0||Json.Get(data,"acceptDefault").ValueKind==JsonValueKind.True||advertised.Contains(url))).ToArray();
                if(candidates.Length==0)continue;
                progress("Preparing native playback…");
                // Waits until 2.5 seconds have passed with no new capture, so later variant
                // playlists can still arrive.
                if((DateTime.UtcNow-lastCapture).TotalSeconds<2.5)continue;
                // Ranks URLs by the resolution in their text: ".../1080p/index.m3u8" scores 1080,
                // "video_720p.m3u8" scores 720, and "hls.m3u8" scores 0. OrderByDescending is
                // stable, so ties keep the dictionary's enumeration order.
                string selected=candidates.OrderByDescending(url=>{
                    Match match=Regex.Match(url,@"(?:s|[-_/])(\d{3,4})p",RegexOptions.IgnoreCase);
                    return match.Success?int.Parse(match.Groups[1].Value):0;
                }).First();
                JsonElement bundle=bundles.FirstOrDefault(b=>Json.Array(Json.Get(b,"sources")).Any(s=>Json.Text(s,"url")==selected));
                // When no bundle lists the selected URL, FirstOrDefault yields an undefined
                // element and the page-wide tracks are used instead.
                if(bundle.ValueKind!=JsonValueKind.Object)bundle=Json.Get(data,"tracks");
                JsonElement info=Json.Get(data,"info");
                using JsonDocument merged=JsonDocument.Parse(JsonSerializer.Serialize(new{
                    sources=Json.Array(Json.Get(bundle,"sources")).ToArray(),
                    subtitles=Json.Array(Json.Get(bundle,"subtitles")).ToArray(),
                    servers=Json.Array(Json.Get(info,"servers")).ToArray(),
                    selectedServer=Json.Text(info,"server")}));
                // The captured headers are updated in place. TryAdd keeps any captured Referer and
                // Origin and otherwise falls back to the page and the site.
                Dictionary<string,string> headers=pending[selected];
                headers.TryAdd("Referer",page);headers.TryAdd("Origin",Catalog.Site);
                // User-Agent is always set from the browser's own setting.
                headers["User-Agent"]=core.Settings.UserAgent;
                IReadOnlyList<CoreWebView2Cookie> cookies=await core.CookieManager.GetCookiesAsync(selected);
                // Cookies from the cookie manager replace any captured Cookie header; when there
                // are none, the captured header stays.
                if(cookies.Count>0)headers["Cookie"]=string.Join("; ",cookies.Select(c=>c.Name+"="+c.Value));
                token.ThrowIfCancellationRequested();
                return ResolvedStream.From(selected,headers,merged.RootElement);
            }
        }
        catch(OperationCanceledException)when(!ct.IsCancellationRequested)
        {
            throw new TimeoutException("Pelnoren did not return a stream within 45 seconds. Please try another source.");
        }
        finally{browser.CoreWebView2?.Stop();host.Children.Remove(browser);browser.Dispose();}
    }

    public void Dispose()
    {
        // The flag makes EnsureHost and Account throw and makes the message handler ignore
        // replies. Waiting account calls then end as cancelled.
        disposed=true;
        foreach(TaskCompletionSource<JsonElement>pending in accountRequests.Values)pending.TrySetCanceled();
        accountRequests.Clear();
        accountControl?.Dispose();
        hiddenWindow?.Close();
    }
}
