/*
 * Automates a multifunction printer's web address book by running JavaScript snippets in a browser
 * object, to add SMB, FTP or email contacts and to change the PC host of an existing contact.
 * Every snippet goes through Script, which checks the page origin and prepends the Dom helpers.
 * Most steps are polled with Wait or TryWait until the snippet returns a non-empty string. A
 * registration validates input, opens the device root, confirms the origin and the model text,
 * opens the address list, and pages through it with FindName to reject a duplicate name. It then
 * opens the new-contact form, fills and rechecks the fields, clicks save once, and reads the saved
 * entry back to compare it. Submission is never repeated: if the response or the readback fails,
 * the code throws instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PrinterSetup {
internal static class KyoceraAddressBook {
    /// <summary>
    /// Helpers shared by all snippets. walk gathers the top document and every visible same-origin
    /// frame document; cross-origin frames throw and are skipped. find returns the first visible
    /// match in any of them. put sets a value through the native setter and fires input, change and
    /// an End keyup so page bindings register it. link returns the second anchor of a cusdoc row
    /// whose trimmed text equals the given name.
    /// </summary>
    const string Dom = @"
var docs=[];function walk(d){if(!d||docs.indexOf(d)>=0)return;docs.push(d);Array.from(d.querySelectorAll('frame,iframe')).forEach(function(f){try{if(f.getClientRects().length&&f.contentWindow.location.origin===location.origin)walk(f.contentDocument);}catch(e){}});}walk(document);
function find(s){for(var i=0;i<docs.length;i++){var es=docs[i].querySelectorAll(s);for(var j=0;j<es.length;j++){if(visible(es[j]))return es[j];}}return null;}
function visible(e){return e&&e.getClientRects().length>0;}
function put(e,v){if(!e||!visible(e)||e.disabled)throw Error('Missing input');e.focus();e.click();var w=e.ownerDocument.defaultView;Object.getOwnPropertyDescriptor(w.HTMLInputElement.prototype,'value').set.call(e,v);e.dispatchEvent(new w.Event('input',{bubbles:true}));e.dispatchEvent(new w.Event('change',{bubbles:true}));e.dispatchEvent(new w.KeyboardEvent('keyup',{key:'End',code:'End',keyCode:35,which:35,bubbles:true}));e.blur();}
function link(t){for(var i=0;i<docs.length;i++){var rows=docs[i].querySelectorAll('input[id^=cusdoc]');for(var j=0;j<rows.length;j++){var a=(rows[j].closest('tr')||rows[j].closest('.list-default-wrap')).querySelectorAll('a');if(a.length>=2&&visible(a[1])&&a[1].textContent.trim()===t)return a[1];}}return null;}
";
    /// <summary>
    /// Returns the new form's number only when the number and name inputs share one loaded document
    /// and the name is still empty. The URL must also carry arg4=0, or no arg4 on the new-contact
    /// page. Otherwise it returns '' so Wait keeps polling. For example, " 12 " yields "12", while
    /// "12a" yields ''.
    /// </summary>
    internal const string NewForm =
        "var e=find('input[name=arg06_sID]');var n=find('input[name=arg07_Name]');if(!e||!n||e.ownerDocument!==n.ownerDocument)return '';" +
        "var d=e.ownerDocument;if(d.readyState==='loading'||n.value!=='')return '';" +
        "var u=new URL(d.URL);var mode=u.searchParams.get('arg4');var isNew=mode==='0'||(mode===null&&/AddrBook_Addr_NewCntct_Prpty\\.htm/i.test(u.pathname));" +
        "return isNew&&/^\\d+$/.test(e.value.trim())?e.value.trim():'';";
    /// <summary>
    /// Classifies the first visible new-contact iframe. The result is not-opened if there is none,
    /// unavailable if its document can't be reached, blank for about:blank, server-error if the
    /// body text shows a 500 error, and incomplete otherwise.
    /// </summary>
    const string ContactState = "var frames=docs.flatMap(function(d){return Array.from(d.querySelectorAll('iframe'));}).filter(function(f){return visible(f)&&/AddrBook_Addr_NewCntct_Prpty\\.htm/i.test(f.getAttribute('src')||'');});if(!frames.length)return 'not-opened';try{var d=frames[0].contentDocument;if(!d)return 'unavailable';if(d.URL==='about:blank')return 'blank';return /500\\s+Internal Server Error/i.test(d.body?d.body.innerText:'')?'server-error':'incomplete';}catch(e){return 'unavailable';}";
    /// <summary>
    /// This snippet has no return on success; callers append one that uses meta. It takes the
    /// "First - Last / Total" text from the bound footer, the newer footer or an empty-list rule
    /// that yields "0 - 0 / 0". It reads the page from the pager, else arg1, else 1. It returns ''
    /// if any row lacks a name link or the row count is wrong. For example, "11 - 20 / 23" needs
    /// exactly 10 names.
    /// </summary>
    const string ReadPage = @"
var e=find('[data-bind=""click: AddrxAdd""]');if(!e)return '';var d=e.ownerDocument;
if((new URL(d.URL).searchParams.get('arg3')||'')!=='')return '';
var footer=Array.from(d.querySelectorAll('[data-bind]')).find(function(x){return (x.getAttribute('data-bind')||'').indexOf('html: addressText')>=0;});
var rangeText=footer?footer.textContent:'';
if(!footer&&!d.querySelector('#footerFixed')&&!d.querySelector('#dataFixed')&&d.readyState==='complete'&&d.querySelectorAll('input[id^=cusdoc]').length===0&&visible(e))rangeText='0 - 0 / 0';
else if(!footer){var modern=d.querySelector('#footerFixed .info .right');if(modern)rangeText=modern.textContent;else{var ready=Array.from(d.querySelectorAll('#dataFixed [data-bind]')).find(function(x){return x.getAttribute('data-bind')==='visible: allDocReady()';});var loading=Array.from(d.querySelectorAll('#dataFixed [data-bind]')).find(function(x){return x.getAttribute('data-bind')==='visible: !allDocReady()';});if(ready&&visible(ready)&&loading&&!visible(loading)&&ready.children.length===0&&ready.textContent.trim()===''&&d.querySelector('#footerFixed'))rangeText='0 - 0 / 0';else return '';}}
var range=rangeText.replace(/\u00a0/g,' ').match(/(\d+)\s*-\s*(\d+)\s*\/\s*(\d+)/);if(!range)return '';
var b=d.querySelector('#anchor b')||d.querySelector('#footerFixed .pager .current');var p=b?Number(b.textContent.trim()):Number(new URL(d.URL).searchParams.get('arg1')||'1');
var names=Array.from(d.querySelectorAll('input[id^=cusdoc]')).map(function(x){var links=(x.closest('tr')||x.closest('.list-default-wrap')).querySelectorAll('a');return links.length>=2?links[1].textContent.trim():null;});
var meta={Page:p,First:Number(range[1]),Last:Number(range[2]),Total:Number(range[3]),Names:names};
if(names.some(function(n){return n===null;})||names.length!==(meta.Total===0?0:meta.Last-meta.First+1))return '';
";
    /// <summary>
    /// Yields 'closed' once no document shows a visible new-contact iframe, which is how a finished
    /// save is detected.
    /// </summary>
    const string ContactClosed = "return docs.some(function(d){return Array.from(d.querySelectorAll('iframe')).some(function(f){return visible(f)&&/AddrBook_Addr_NewCntct_Prpty\\.htm/i.test(f.getAttribute('src')||'');});})?'':'closed';";

    /// <summary>
    /// The match is case-insensitive and a null model counts as empty. Word boundaries mean the
    /// model token must stand alone in the text.
    /// </summary>
    public static bool IsSupported(string model) {
        return Regex.IsMatch(model ?? "", @"\b(?:M6630(?:cidn)?|MA3500cifx)\b", RegexOptions.IgnoreCase);
    }
    // 보고된 디바이스가 보정한 IP와 같은 origin이고 경로가 없는지(교세라 기본 포트 80/443만) 확인한다.
    internal static bool IsDeviceOrigin(string value, string ip) {
        Uri uri; return Uri.TryCreate(value, UriKind.Absolute, out uri) &&
            (uri.Scheme == "http" || uri.Scheme == "https") && uri.IsDefaultPort &&
            uri.Host == ip && uri.UserInfo.Length == 0 && uri.AbsolutePath == "/" &&
            uri.Query.Length == 0 && uri.Fragment.Length == 0;
    }
    /// <summary>
    /// Polls location.origin up to 100 times, 200 ms apart (about 20 s). It returns the first
    /// accepted value, so an http request that lands on https yields the https origin.
    /// </summary>
    static string DeviceOrigin(IKyoceraBrowser browser, string ip) {
        for (int i = 0; i < 100; i++) {
            string value = browser.Evaluate("location.origin");
            if (IsDeviceOrigin(value, ip)) return value;
            Thread.Sleep(200);
        }
        throw new InvalidOperationException("복합기 연결을 확인하지 못했어요. HTTPS 인증서와 장비 웹 접속 상태를 확인해 주세요. 인증서 검증은 생략하지 않습니다.");
    }
    // 영문 이름: 한글은 음절마다 로마자로 바꾸고, 영문·숫자와 _ - . 는 그대로 둔다(최대 32자).
    public static string EnglishName(string name) {
        // These tables follow the Unicode syllable layout: code = ch - U+AC00, initial = code/588,
        // vowel = (code%588)/28, final = code%28. For 한, code 10588 gives 18, 0 and 4, which
        // produces "h", "a", "n" and so "Han".
        string[] initials = {"g","kk","n","d","tt","r","m","b","pp","s","ss","","j","jj","ch","k","t","p","h"};
        string[] vowels = {"a","ae","ya","yae","eo","e","yeo","ye","o","wa","wae","oe","yo","u","wo","we","wi","yu","eu","ui","i"};
        string[] finals = {"","k","k","k","n","n","n","t","l","k","m","l","l","l","p","l","m","p","p","t","t","ng","t","t","k","t","p","t"};
        // latin collects runs of ASCII letters, digits and _ - . while each Hangul syllable
        // becomes its own capitalised word.
        var words = new List<string>(); var latin = new StringBuilder(); string normalized = name ?? "";
        for (int n = 0; n < normalized.Length; n++) { char ch = normalized[n];
            // A syllable first flushes any pending Latin run, so "AB가" becomes "AB Ga".
            if (ch >= '\uac00' && ch <= '\ud7a3') { if (latin.Length > 0) { words.Add(latin.ToString()); latin.Length = 0; }
                int code = ch - '\uac00'; string syllable = initials[code / 588] + vowels[(code % 588) / 28] + finals[code % 28]; words.Add(char.ToUpperInvariant(syllable[0]) + syllable.Substring(1));
            } else if (ch < 128 && (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '.')) latin.Append(ch);
            else if (latin.Length > 0) { words.Add(latin.ToString()); latin.Length = 0; } }
        // Words are joined with single spaces. For example, "홍 길동" gives "Hong Gil Dong".
        if (latin.Length > 0) words.Add(latin.ToString()); string value = string.Join(" ", words.ToArray());
        // The result is cut to 32 characters, with a trailing space trimmed after the cut. It is
        // empty when nothing usable remains, and Validate then rejects it.
        return value.Length > 32 ? value.Substring(0, 32).TrimEnd() : value;
    }
    public static void Validate(string ip,string name,string english,string host,string share,string user,string pass){
        // TryParse accepts short forms such as "10.1", so the regex also requires four dotted
        // groups.
        IPAddress parsed; if(!IPAddress.TryParse(ip,out parsed)||parsed.AddressFamily!=AddressFamily.InterNetwork||!Regex.IsMatch(ip,@"^\d+\.\d+\.\d+\.\d+$")) throw new ArgumentException("복합기 IPv4 주소를 확인해 주세요.");
        // The name may hold Hangul but must be 1 to 32 characters, not blank and free of control
        // characters.
        if(name==null||name.Trim().Length==0||name.Length>32||Regex.IsMatch(name,"[\\x00-\\x1f]"))throw new ArgumentException("주소록 이름은 1~32자로 입력해 주세요.");
        if(english==null||english.Trim().Length==0||english.Length>32||!Regex.IsMatch(english,@"^[A-Za-z0-9 ._-]+$"))throw new ArgumentException("이름(영문)은 영문·숫자 1~32자로 입력해 주세요.");
        if(host==null||host.Length==0||host.Length>64||!Regex.IsMatch(host,@"^[A-Za-z0-9_.-]+$"))throw new ArgumentException("받을 PC의 호스트 이름 또는 IPv4 주소를 선택해 주세요.");
        // The share may be 1 to 40 characters including $. The user must be exactly "scan", and
        // the password needs at least 4 characters with no CR, LF or NUL.
        if(!Regex.IsMatch(share??"",@"^[A-Za-z0-9_.$-]{1,40}$")||user!="scan"||string.IsNullOrEmpty(pass)||pass.Length<4||pass.IndexOfAny(new[]{'\r','\n','\0'})>=0)
            throw new ArgumentException("교세라는 공유 이름(영문·숫자·_.$- 1~40자), 계정 scan과 공유폴더 설정에 사용한 비밀번호(4자 이상)를 입력해 주세요.");
    }
    /// <summary>
    /// Wraps the body in a function whose origin literal is JSON-escaped. If the page has moved to
    /// another origin, the Evaluate throws instead of acting on that page.
    /// </summary>
    static string Script(string origin,string body){return "(function(){if(location.origin!=="+new JavaScriptSerializer().Serialize(origin)+")throw Error('Unexpected origin');" + Dom + body +"})()";}
    // 포인터 클릭에 쓸 좌표를 구한다. 대상을 화면 가운데로 스크롤한 뒤, 실제로 보이는 버튼이고
    // 클릭 지점이 다른 요소나 바깥 프레임에 가리지 않는지 검증한다.
    internal static string PointerScript(string origin, string expression) {
        // After the hit test, x and y are shifted by each enclosing frame's position plus its
        // border, so the returned JSON holds top-level viewport coordinates. Each parent document
        // must also hit the frame itself.
        return Script(origin, "var e=" + expression + ";if(!visible(e)||e.disabled)throw Error('Missing navigation button');e.scrollIntoView({block:'center',inline:'center'});var r=e.getBoundingClientRect();var x=r.left+r.width/2,y=r.top+r.height/2;var d=e.ownerDocument;var hit=d.elementFromPoint(x,y);if(!hit||!(hit===e||e.contains(hit)))throw Error('Navigation button covered');while(d.defaultView.frameElement){var f=d.defaultView.frameElement;var p=f.getBoundingClientRect();x+=p.left+f.clientLeft;y+=p.top+f.clientTop;d=f.ownerDocument;var parentHit=d.elementFromPoint(x,y);if(parentHit!==f)throw Error('Navigation frame covered');}return JSON.stringify({x:x,y:y});");
    }
    /// <summary>
    /// Clicks with the pointer when the browser implements IKyoceraPointer. Otherwise it runs the
    /// fallback snippet, which calls click() inside the page.
    /// </summary>
    static void ClickNavigation(IKyoceraBrowser browser, string origin, string expression, string fallback) {
        IKyoceraPointer pointer = browser as IKyoceraPointer;
        if (pointer != null) pointer.Click(PointerScript(origin, expression));
        else browser.Evaluate(Script(origin, fallback));
    }
    // 이름 링크를 눌러 상세 화면을 연다. 상세 화면이 열리지 않았고 링크가 아직 보이면 한 번 더 누른다.
    static void OpenLink(IKyoceraBrowser browser,string origin,string quotedName){
        Wait(browser,origin,"return link("+quotedName+")?'shown':'';","주소장에서 이름 링크가 표시되지 않았어요.");
        ClickNavigation(browser,origin,"link("+quotedName+")","link("+quotedName+").click();return 'detail';");
        // The detail view counts as open once its name input holds exactly the clicked name.
        string ready="var e=find('input[name=arg07_Name]');return e&&e.value==="+quotedName+"?'detail':'';";
        // Waits about 5 s (25 tries at 200 ms); callers wait longer afterwards.
        if(TryWait(browser,origin,ready,25).Length>0)return;
        string state="";
        // If the state can't be read, it stays "" and no second click happens.
        try{state=browser.Evaluate(Script(origin,ContactState));}catch(InvalidOperationException){}
        // Clicks a second time only when no form frame exists and the link reappears within about
        // 1 s.
        if(state=="not-opened"&&TryWait(browser,origin,"return link("+quotedName+")?'shown':'';",5).Length>0)
            ClickNavigation(browser,origin,"link("+quotedName+")","link("+quotedName+").click();return 'detail';");
    }
    /// <summary>
    /// Allows up to 100 tries (about 20 s plus evaluation time), then throws
    /// InvalidOperationException with the given message.
    /// </summary>
    static string Wait(IKyoceraBrowser browser,string origin,string body,string failure){string value=TryWait(browser,origin,body,100);if(value.Length>0)return value;throw new InvalidOperationException(failure);}
    /// <summary>
    /// An empty result means "not yet". Exceptions from Evaluate are not caught here.
    /// </summary>
    static string TryWait(IKyoceraBrowser browser,string origin,string body,int attempts){for(int i=0;i<attempts;i++){string value=browser.Evaluate(Script(origin,body));if(value.Length>0)return value;Thread.Sleep(200);}return "";}
    /// <summary>
    /// Target of ReadPage's meta JSON; the property names match its keys.
    /// </summary>
    internal sealed class AddressPage{public int Page{get;set;}public int First{get;set;}public int Last{get;set;}public int Total{get;set;}public List<string> Names{get;set;}}
    /// <summary>
    /// Allows pages 1 to 100 and a total of 0 to 1000. The name count must equal Last-First+1, or 0
    /// when Total is 0. For example, First 11, Last 20 and Total 23 need 10 names and pass.
    /// </summary>
    internal static void ValidatePage(AddressPage p){if(p==null||p.Page<1||p.Page>100||p.Total<0||p.Total>1000||p.Names==null||p.Names.Exists(delegate(string n){return n==null;}))throw new InvalidOperationException("주소장 목록 형식을 확인하지 못했어요. 저장하지 않았습니다.");int count=p.Total==0?0:p.Last-p.First+1;if(count!=p.Names.Count||(p.Total>0&&(p.First<1||p.Last<p.First||p.Last>p.Total)))throw new InvalidOperationException("주소장 목록 일부를 읽지 못했어요. 저장하지 않았습니다.");}
    
    static AddressPage Page(IKyoceraBrowser browser,string origin,int expected){
        // 현재 목록 페이지를 읽는다. expected가 0이 아니면 그 페이지가 표시될 때까지 기다린다.
        string json=Wait(browser,origin,ReadPage+"return ("+expected+"===0||meta.Page==="+expected+")?JSON.stringify(meta):'';","주소장 목록을 읽지 못했어요. 저장하지 않았습니다.");
        // Validation runs before any caller trusts the counts in the loop.
        AddressPage p=new JavaScriptSerializer().Deserialize<AddressPage>(json);ValidatePage(p);return p;
    }
    /// <summary>
    /// Reloads only the list frame, setting arg1 to the page, arg2 to 0 and arg3 to empty. It
    /// doesn't wait; the next Page call waits for that page number.
    /// </summary>
    static void GoPage(IKyoceraBrowser browser,string origin,int number){browser.Evaluate(Script(origin,"var e=find('[data-bind=\"click: AddrxAdd\"]');if(!e)throw Error('Missing address list');var d=e.ownerDocument;var f=d.defaultView.frameElement;if(!f)throw Error('Missing address frame');var u=new URL(d.URL);u.searchParams.set('arg1','"+number+"');u.searchParams.set('arg2','0');u.searchParams.set('arg3','');f.src=u.href;return 'page';"));}
    // 주소장을 첫 페이지부터 끝까지 넘기며 같은 이름이 있는지 찾는다. 확인 중 목록이 바뀌면 중단한다.
    static bool FindName(IKyoceraBrowser browser,string origin,string name){
        // If the list isn't on page 1, it is sent there, and the loop's Page(…,1) waits for it.
        AddressPage first=Page(browser,origin,0);if(first.Page!=1)GoPage(browser,origin,1);
        // total stays -1 until the first page is read. seen counts the names checked so far.
        int total=-1;int seen=0;
        for(int n=1;n<=100;n++){
            AddressPage p=Page(browser,origin,n);
            if(total<0)total=p.Total;
            // Each page must continue where the last ended and keep the same total. For example,
            // after 10 names the next page must start at 11.
            if(p.Total!=total||(p.Total>0&&p.First!=seen+1))throw new InvalidOperationException("주소장이 확인 중 변경됐어요. 저장하지 않았습니다.");
            // Names are compared exactly, including case.
            if(p.Names.Contains(name))return true;seen+=p.Names.Count;
            // An empty book (total 0) returns false on page 1. An empty page before the total is
            // reached throws, so the loop can't stall.
            if(seen==total)return false;if(p.Names.Count==0)throw new InvalidOperationException("주소장 페이지를 확인하지 못했어요.");
            GoPage(browser,origin,n+1);
        }
        // Reached after 100 pages without covering the total.
        throw new InvalidOperationException("주소장 전체 페이지를 확인하지 못했어요.");
    }
    public static string RegisterSmb(string ip,string name,string english,string host,string share,string user,string pass,Action<string> log,bool preferHttps=false){
        // Input is validated before a browser is created, so bad input never opens one.
        Validate(ip,name,english,host,share,user,pass);
        using(KyoceraBrowser browser=new KyoceraBrowser(false,log))return Register(browser,ip,name,english,host,share,user,pass,log,preferHttps);
    }
    internal static string Register(IKyoceraBrowser browser,string ip,string name,string english,string host,string share,string user,string pass,Action<string> log,bool preferHttps=false){
        // Validation repeats because internal callers can pass a browser directly.
        Validate(ip,name,english,host,share,user,pass);
        // Keys are the form's input names. The SMB port is fixed at 445.
        var f=new Dictionary<string,string>{{"arg07_Name",name},{"arg25_furi",english},{"arg09_SMBAddress",host},{"arg38","445"},{"arg10_SMBPathName",share},{"arg11_SMBLoginName",user},{"SMBPassword",pass}};
        // The password field is named so the post-save comparison leaves it out. The email, FTP
        // and fax fields must be empty before submit.
        return RegisterFields(browser,ip,name,f,"SMBPassword",new[]{"arg08_Email","arg13_FTPAddress","arg17_FAXNumber"},log,preferHttps);
    }
    internal static void ValidateFtp(string ip,string name,string host,int port,string path,string user,string pass,string english=null){
        Validate(ip,name,english??EnglishName(name),host,"scan","scan",pass);
        // The path must start with "/", contain no "..", backslash, CR, LF or NUL, and be at most
        // 128 characters. Both "/" and "/scan" pass.
        if(port<1||port>65535||string.IsNullOrEmpty(path)||path.Length>128||!path.StartsWith("/")||path.Contains("..")||path.IndexOfAny(new[]{'\\','\r','\n','\0'})>=0)throw new ArgumentException("FTP 포트와 서버 기준 경로를 확인해 주세요. 예: / 또는 /scan");
        // The password is also limited to 64 characters here, on top of Validate's minimum of 4.
        if(string.IsNullOrWhiteSpace(user)||user.Length>64||Regex.IsMatch(user,"[\\x00-\\x1f]")||pass.Length>64)throw new ArgumentException("교세라 FTP 계정과 비밀번호는 64자 이내로 입력해 주세요.");
    }
    public static string RegisterFtp(string ip,string name,string host,int port,string path,string user,string pass,Action<string> log,bool preferHttps=false,string english=null){
        ValidateFtp(ip,name,host,port,path,user,pass,english);
        using(KyoceraBrowser browser=new KyoceraBrowser(false,log))return RegisterFtp(browser,ip,name,host,port,path,user,pass,log,preferHttps,english);
    }
    internal static string RegisterFtp(IKyoceraBrowser browser,string ip,string name,string host,int port,string path,string user,string pass,Action<string> log,bool preferHttps=false,string english=null){
        ValidateFtp(ip,name,host,port,path,user,pass,english);
        // The same derivation as ValidateFtp, so the English name that was checked is the one
        // written.
        string fn=english??EnglishName(name);
        // The port is written with invariant formatting, so the check after filling compares plain
        // digits.
        var f=new Dictionary<string,string> { { "arg07_Name",name},{"arg25_furi",fn},{"arg13_FTPAddress",host},{"arg39",port.ToString(CultureInfo.InvariantCulture)},{"arg14_FTPPathName",path},{"arg15_FTPLoginName",user},{"FTPPassword",pass}};
        return RegisterFields(browser,ip,name,f,"FTPPassword",new[]{"arg08_Email","arg09_SMBAddress","arg17_FAXNumber"},log,preferHttps);
    }
    internal static void ValidateEmail(string ip,string name,string english,string email){
        Validate(ip,name,english,"pc","scan","scan","none");
        // Only printable ASCII (0x21-0x7E) is allowed, so an address containing a space fails
        // here.
        if(string.IsNullOrEmpty(email)||email.Length>128||Regex.IsMatch(email,"[^\\x21-\\x7e]"))throw new ArgumentException("받을 이메일 주소를 128자 이내로 입력해 주세요.");
        try{if(new System.Net.Mail.MailAddress(email).Address!=email)throw new FormatException();}
        catch(FormatException){throw new ArgumentException("이메일 주소 한 개만 입력해 주세요.");}
    }
    public static string RegisterEmail(string ip,string name,string email,Action<string> log,bool preferHttps=false,string english=null){
        string fn=english??EnglishName(name);ValidateEmail(ip,name,fn,email);
        using(KyoceraBrowser browser=new KyoceraBrowser(false,log)){
            var f=new Dictionary<string,string> { { "arg07_Name",name},{"arg25_furi",fn},{"arg08_Email",email}};
            // passwordField is null, so the readback compares every written field.
            return RegisterFields(browser,ip,name,f,null,new[]{"arg09_SMBAddress","arg13_FTPAddress","arg17_FAXNumber"},log,preferHttps);
        }
    }
    public static bool UsesHttps(string ip){
        try{var request=(HttpWebRequest)WebRequest.Create("http://"+ip+"/");request.AllowAutoRedirect=false;request.Proxy=null;request.Timeout=5000;using(var response=(HttpWebResponse)request.GetResponse())return(response.Headers["Location"]??"").StartsWith("https://",StringComparison.OrdinalIgnoreCase);}
        catch(WebException e){using(var response=e.Response as HttpWebResponse)if(response!=null)return(response.Headers["Location"]??"").StartsWith("https://",StringComparison.OrdinalIgnoreCase);using(var client=new TcpClient())try{return client.ConnectAsync(ip,443).Wait(3000)&&client.Connected;}catch(AggregateException){return false;}}
    }
    static string OpenAddressBook(IKyoceraBrowser browser,string ip,bool preferHttps,out string origin){
        // origin is replaced by the origin the device actually reports, which may differ in scheme
        // from the one requested.
        origin=(preferHttps?"https://":"http://")+ip;browser.Open(origin+"/");origin=DeviceOrigin(browser,ip);
        // The returned model text is the first match across all frame bodies and is the value the
        // public methods return.
        string model=Wait(browser,origin,"return docs.map(function(d){return d.body?d.body.innerText:'';}).join(' ').match(/ECOSYS\\s+(?:M6630cidn|MA3500cifx)\\b/i)?.[0]||'';","교세라 M6630 / MA3500cifx 화면을 확인하지 못했어요. IP와 웹 접속 상태를 확인해 주세요.");
        // Clicks the last visible element whose text is exactly the address-book label. If none is
        // found, it clicks the parent menu label and returns 'expand'.
        string menu="for(var i=0;i<docs.length;i++){var nodes=Array.from(docs[i].querySelectorAll('div,span,a')).filter(function(e){return visible(e)&&e.textContent.trim()==='본체 주소장';});if(nodes.length){nodes[nodes.length-1].click();return 'open';}}\r\nfor(var j=0;j<docs.length;j++){var ns=Array.from(docs[j].querySelectorAll('div,span,a')).filter(function(e){return visible(e)&&e.textContent.trim()==='주소장';});if(ns.length){ns[ns.length-1].click();return 'expand';}}return '';";
        // After 'expand', the menu snippet is polled again to click the now-visible submenu.
        string first=Wait(browser,origin,menu,"주소장 메뉴를 찾지 못했어요.");if(first=="expand")Wait(browser,origin,menu,"본체 주소장 메뉴를 찾지 못했어요.");
        Wait(browser,origin,"return find('[data-bind=\"click: AddrxAdd\"]')?'list':'';","교세라 주소장을 읽지 못했어요. 장비의 주소장 접근 권한을 확인해 주세요.");
        return model;
    }
    // 주소장 항목의 PC 주소·폴더가 등록 기록과 같을 때만 새 PC 주소로 바꾼다. 제출 뒤에는 같은 이름을
    // 다시 찾아 상세 주소·폴더·번호가 예상값인지 확인하며, 다시 제출하지 않는다.
    public static string UpdateHost(string ip,bool ftp,string name,string folder,string oldHost,string newHost,Action<string> log,bool preferHttps=false){
        // The new host is checked before a browser is created.
        if(!Regex.IsMatch(newHost??"",@"^[A-Za-z0-9_.-]{1,64}$"))throw new ArgumentException("새 PC 주소를 확인해 주세요.");
        using(KyoceraBrowser browser=new KyoceraBrowser(false,log))return UpdateHost(browser,ip,ftp,name,folder,oldHost,newHost,log,preferHttps);
    }
    internal static string UpdateHost(IKyoceraBrowser browser,string ip,bool ftp,string name,string folder,string oldHost,string newHost,Action<string> log,bool preferHttps){
        string origin;var serializer=new JavaScriptSerializer();
        string model=OpenAddressBook(browser,ip,preferHttps,out origin);
        // The mode picks the FTP or the SMB host and folder inputs.
        string quoted=serializer.Serialize(name);string hostField=ftp?"arg13_FTPAddress":"arg09_SMBAddress",pathField=ftp?"arg14_FTPPathName":"arg10_SMBPathName";
        // Finds the name across all pages, opens its detail view and returns the host, folder and
        // number as JSON. It runs once before the change and once after.
        Func<string> read=delegate(){
            if(!FindName(browser,origin,name))throw new InvalidOperationException("복합기 주소장에서 ["+name+"] 을 찾지 못했어요. 다른 사람이 바꿨거나 지웠을 수 있어요.");
            OpenLink(browser,origin,quoted);
            // Waits until the name matches and the save button exists, so the values read belong
            // to the right contact.
            return Wait(browser,origin,"var e=find('input[name=arg07_Name]');var h=find('input[name="+hostField+"]');var p=find('input[name="+pathField+"]');var s=find('input[name=submit001]');return e&&h&&p&&s&&e.value==="+quoted+"?JSON.stringify({host:h.value,path:p.value,id:(find('input[name=arg06_sID]')||{}).value||''}):'';","주소 상세 화면을 열지 못했어요.");
        };
        var d=serializer.Deserialize<Dictionary<string,string>>(read());
        // An entry that already holds the new host needs no submit, so running again changes
        // nothing.
        if(d["host"].Equals(newHost,StringComparison.OrdinalIgnoreCase)){log("  이미 새 주소로 등록돼 있어요: "+name+" → "+newHost);return model;}
        // FTP paths compare case-sensitively and SMB share names case-insensitively; hosts always
        // compare case-insensitively.
        StringComparison folderRule=ftp?StringComparison.Ordinal:StringComparison.OrdinalIgnoreCase;
        if(!d["host"].Equals(oldHost,StringComparison.OrdinalIgnoreCase)||!d["path"].Equals(folder,folderRule))throw new InvalidOperationException("복합기 주소장 ["+name+"] 의 PC 주소·폴더가 등록 기록과 달라 자동으로 바꾸지 않았어요. (현재 "+d["host"]+" "+d["path"]+")");
        browser.Evaluate(Script(origin,"put(find('input[name="+hostField+"]'),"+serializer.Serialize(newHost)+");return 'filled';"));
        // The host value is re-read with the name before submitting, so a put that didn't take
        // effect stops here.
        string check=browser.Evaluate(Script(origin,"var h=find('input[name="+hostField+"]');var e=find('input[name=arg07_Name]');return h&&e&&h.value==="+serializer.Serialize(newHost)+"&&e.value==="+quoted+"?'ok':'';"));
        if(check!="ok")throw new InvalidOperationException("새 주소 입력을 확인하지 못해 제출하지 않았어요.");
        // 저장 버튼은 한 번만 누른다. 응답을 확인하지 못해도 다시 누르지 않고 주소장을 다시 읽어 결과를 검증한다.
        log("  교세라 주소 "+d["id"]+" ["+name+"] PC 주소 "+oldHost+" → "+newHost+" 제출합니다.");
        // The click is deferred with setTimeout 0 so this Evaluate returns before the page starts
        // to navigate.
        try{browser.Evaluate(Script(origin,"var e=find('input[name=submit001]');if(!visible(e)||e.disabled)throw Error('Missing submit');setTimeout(function(){e.click();},0);return 'submitted';"));}
        catch(Exception){log("  제출 응답을 확인하지 못해 주소장을 다시 읽습니다. 다시 제출하지 않습니다.");}
        // The form must close and the list must return. The readback must then show the new host
        // with the old folder and number, and any failure becomes the single error below.
        try{Wait(browser,origin,ContactClosed,"저장 양식이 닫히지 않았어요.");Wait(browser,origin,"return find('[data-bind=\"click: AddrxAdd\"]')?'list':'';","저장 확인 대기 시간 초과");var after=serializer.Deserialize<Dictionary<string,string>>(read());if(!after["host"].Equals(newHost,StringComparison.OrdinalIgnoreCase)||after["path"]!=d["path"]||after["id"]!=d["id"])throw new Exception();}
        catch(Exception){throw new InvalidOperationException("바뀐 주소를 확인하지 못했어요. 다시 제출하지 않았어요. 복합기 주소장에서 ["+name+"] 을 확인해 주세요.");}
        // The stored number d["id"] is logged so the user can find the entry on the device.
        log("  교세라 주소 "+d["id"]+" ["+name+"] PC 주소 변경 확인: "+newHost);return model;
    }
    static string RegisterFields(IKyoceraBrowser browser,string ip,string name,Dictionary<string,string> fields,string passwordField,string[] unusedFields,Action<string> log,bool preferHttps){
        var serializer=new JavaScriptSerializer();string origin=(preferHttps?"https://":"http://")+ip;
        browser.Open(origin+"/");
        origin=DeviceOrigin(browser,ip);
        // The same model check as OpenAddressBook; both must fail alike when the device text
        // doesn't match.
        string model=Wait(browser,origin,"return docs.map(function(d){return d.body?d.body.innerText:'';}).join(' ').match(/ECOSYS\\s+(?:M6630cidn|MA3500cifx)\\b/i)?.[0]||'';","교세라 M6630 / MA3500cifx 화면을 확인하지 못했어요. IP와 웹 접속 상태를 확인해 주세요.");
        string menu="for(var i=0;i<docs.length;i++){var nodes=Array.from(docs[i].querySelectorAll('div,span,a')).filter(function(e){return visible(e)&&e.textContent.trim()==='본체 주소장';});if(nodes.length){nodes[nodes.length-1].click();return 'open';}}\r\nfor(var j=0;j<docs.length;j++){var ns=Array.from(docs[j].querySelectorAll('div,span,a')).filter(function(e){return visible(e)&&e.textContent.trim()==='주소장';});if(ns.length){ns[ns.length-1].click();return 'expand';}}return '';";
        string first=Wait(browser,origin,menu,"주소장 메뉴를 찾지 못했어요.");if(first=="expand")Wait(browser,origin,menu,"본체 주소장 메뉴를 찾지 못했어요.");
        Wait(browser,origin,"return find('[data-bind=\"click: AddrxAdd\"]')?'list':'';","교세라 주소장을 읽지 못했어요. 장비의 주소장 접근 권한을 확인해 주세요.");
        log("교세라 본체 주소장 접속. 관리자 로그인 없이 신규 등록을 진행합니다.");
        string quoted=serializer.Serialize(name);
        // A duplicate name stops registration before the add button is ever clicked.
        if(FindName(browser,origin,name))throw new InvalidOperationException("같은 주소록 이름이 이미 있어요. 기존 주소를 확인하거나 다른 이름을 입력해 주세요.");
        // The add button opens the new-contact form in a frame. NewForm then waits for its number.
        ClickNavigation(browser,origin,"find('[data-bind=\"click: AddrxAdd\"]')","find('[data-bind=\"click: AddrxAdd\"]').click();return 'new';");
        // 신규 양식이 열리고 개인 번호가 채워질 때까지 잠시 기다린다.
        string state,id=TryWait(browser,origin,NewForm,25);
        // ContactState is read only when NewForm stayed empty, to decide whether one more click is
        // justified.
        if(id.Length==0){state="";
            try{state=browser.Evaluate(Script(origin,ContactState));}catch(InvalidOperationException){}
            if(state=="not-opened"){
                // 신규 창이 열리지 않았으면, 입력 창이 아직 없을 때만 [추가]를 한 번 더 누른다.
                log("교세라 신규 창이 열리지 않아 [추가]를 한 번 더 누릅니다.");
                // Before clicking again, the snippet looks for any new-contact iframe, visible or
                // not, and returns 'exists' without clicking, so a second form is never opened.
                browser.Evaluate(Script(origin,"if(docs.some(function(d){return Array.from(d.querySelectorAll('iframe')).some(function(f){return /AddrBook_Addr_NewCntct_Prpty\\.htm/i.test(f.getAttribute('src')||'');});}))return 'exists';var e=find('[data-bind=\"click: AddrxAdd\"]');if(!e)throw Error('Missing add');e.click();return 'new';"));
            }
        }
        // Waits up to about another 20 s for the number after the first 5 s.
        try{if(id.Length==0)id=Wait(browser,origin,NewForm,"신규 개인 주소 양식을 찾지 못했어요. 저장하지 않았습니다.");}
        catch(InvalidOperationException){
            // The diagnostics log each document's path, arg4, ready state and input presence, plus
            // iframe sources without their query. Errors in this logging are ignored.
            try{log("교세라 신규 양식 진단: "+browser.Evaluate(Script(origin,"return JSON.stringify({docs:docs.map(function(d){var u=new URL(d.URL);return {page:u.pathname,mode:u.searchParams.get('arg4'),ready:d.readyState,number:!!d.querySelector('input[name=arg06_sID]'),name:!!d.querySelector('input[name=arg07_Name]')};}),frames:docs.flatMap(function(d){return Array.from(d.querySelectorAll('iframe'));}).map(function(f){var s=f.getAttribute('src')||'';return {src:s.split('?')[0],mode:(s.match(/[?&]arg4=([^&]*)/)||[])[1]||null,shown:visible(f)};})});")));}catch{}
            string newState="";try{newState=browser.Evaluate(Script(origin,ContactState));log("교세라 신규 창 상태: "+newState);}catch{}
            if(newState=="blank")throw new InvalidOperationException("복합기 신규 입력 창이 빈 화면으로 멈췄어요. 비밀번호를 입력하거나 저장하지 않았습니다. 장비 웹 화면의 접속 상태를 확인해 주세요.");
            if(newState=="server-error")throw new InvalidOperationException("복합기가 신규 입력 화면에서 서버 오류(500)를 반환했어요. 저장하지 않았습니다.");
            // Other states rethrow the original "form not found" error.
            throw;
        }
        // The number must parse as an integer between 1 and 250.
        int slot;if(!int.TryParse(id,out slot)||slot<1||slot>250)throw new InvalidOperationException("사용 가능한 주소 번호를 확인하지 못했어요.");
        string fieldsJson=serializer.Serialize(fields);
        // 입력한 값이 그대로 들어갔는지, 쓰지 않는 주소 필드는 비어 있는지 제출 전에 확인한다.
        string write="var values="+fieldsJson+";Object.keys(values).forEach(function(k){put(find('input[name=\"'+k+'\"]'),values[k]);});return 'filled';";
        browser.Evaluate(Script(origin,write));
        // Every written input must hold exactly its value, and every listed unused field must
        // exist and be empty, before submit is allowed.
        string check=browser.Evaluate(Script(origin,"var values="+fieldsJson+";return Object.keys(values).every(function(k){var e=find('input[name=\"'+k+'\"]');return e&&e.value===values[k];})&&"+serializer.Serialize(unusedFields)+".every(function(k){var e=find('input[name=\"'+k+'\"]');return e&&e.value==='';})?'ok':'';"));
        if(check!="ok")throw new InvalidOperationException("입력값을 확인하지 못해서 제출하지 않았어요.");
        log("교세라 신규 주소 "+id+": 이름·영문 이름·PC·공유폴더 확인. 제출합니다.");
        try{
            // 저장은 한 번만 누르고, 결과는 아래에서 주소장을 다시 읽어 확인한다.
            browser.Evaluate(Script(origin,"var e=find('input[name=submit001]');if(!visible(e)||e.disabled)throw Error('Missing submit');setTimeout(function(){e.click();},0);return 'submitted';"));
        }catch(Exception){log("제출 응답을 확인하지 못해 주소장을 다시 읽습니다. 중복 제출하지 않습니다.");}
        try{
            // Waits for the form to close and the list to return, then runs FindName up to 40
            // times, 250 ms apart, until the saved name appears.
            Wait(browser,origin,ContactClosed,"저장 양식이 닫히지 않았어요. 복합기 주소장을 확인해 주세요.");Wait(browser,origin,"return find('[data-bind=\"click: AddrxAdd\"]')?'list':'';","저장 확인 대기 시간 초과");bool found=false;for(int i=0;i<40&&!found;i++){found=FindName(browser,origin,name);if(!found)Thread.Sleep(250);}
            if(!found)throw new InvalidOperationException("저장한 이름을 찾지 못했어요.");
            // Reopens the saved entry's detail view before comparing.
            OpenLink(browser,origin,quoted);Wait(browser,origin,"var e=find('input[name=arg07_Name]');return e&&e.value==="+quoted+"?'detail':'';","저장 상세 정보 대기 시간 초과");
            // The caller's dictionary is changed here: the password is dropped because it isn't
            // compared, and the form number is added so the saved entry must carry the number the
            // new form showed.
            if(passwordField!=null)fields.Remove(passwordField);fields.Add("arg06_sID",id);fieldsJson=serializer.Serialize(fields);
            // The comparison is exact and includes the stored number.
            string verify=browser.Evaluate(Script(origin,"var values="+fieldsJson+";return Object.keys(values).every(function(k){var e=find('input[name=\"'+k+'\"]');return e&&e.value===values[k];})?'ok':'';"));
            if(verify!="ok")throw new InvalidOperationException("등록값 불일치");
        }
        catch(Exception){throw new InvalidOperationException("저장된 등록값을 확인하지 못했어요. 중복 등록을 막기 위해 다시 제출하지 않았습니다. 복합기 주소장에서 ["+name+"]을 확인해 주세요.");}
        // The model text found at the start is returned as the result.
        log("교세라 주소 "+id+" 저장 및 이름·영문 이름·PC·폴더·계정 확인 완료. 실제 스캔은 복합기에서 확인해 주세요.");return model;
    }
}
}
