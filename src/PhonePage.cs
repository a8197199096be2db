/*
 * Serves a self-contained HTML and JavaScript page to a phone browser, which trades photos and
 * videos with the program over HTTP paths under the page's own path. Uploads run one file at a
 * time. /has asks whether a file with the same name, size and modification time already exists,
 * and only a reply other than "1" leads to a POST of the raw bytes to /up. Downloads come from
 * /list, with a /get link per file, an optional /zip bundle, and /sent polled to mark finished
 * ones. The one-by-one button clicks each link in turn and waits on /sent, giving up after 15
 * seconds with no sign of progress. Html hands out the Korean page or an English copy derived from
 * it once.
 */
namespace ImageViewer
{
    /// <summary>
    /// Static holder only. The page text is fixed at compile time, apart from the one-time English
    /// translation built from it.
    /// </summary>
    internal static class PhonePage
    {
        /// <summary>
        /// Korean page. Uploads go through queue q, and busy stops a second pick from starting a
        /// parallel chain, so new files just join the queue. The bar shows (doneBytes + bytes of
        /// the current upload) / allBytes. Picking 10, 20 and 30 MB, with the first done and 10 MB
        /// of the second sent, gives 20/60 = 33%. Skipped and failed files still add their size, so
        /// the bar ends at 100%. The ZIP link is hidden for a single file or for more than
        /// 3,900,000,000 bytes in total. English() matches exact phrases in this text, so editing a
        /// phrase here means editing its table row too.
        /// </summary>
        private const string HtmlKo = @"<!DOCTYPE html>
<html lang=""ko""><head><meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>브릭뷰로 보내기</title>
<style>
body{margin:0;font-family:sans-serif;background:#F3F3F1;color:#2B2B2B}
.wrap{max-width:520px;margin:0 auto;padding:22px 18px 40px}
h1{font-size:21px;margin:6px 0 6px}
p.sub{margin:0 0 20px;color:#737373;font-size:14px;line-height:1.55}
label.pick{display:block;background:#1D9E75;color:#fff;text-align:center;font-size:18px;font-weight:bold;padding:19px;border-radius:12px}
input[type=file]{display:none}
.card{background:#fff;border-radius:12px;padding:16px;margin-top:16px;display:none}
.bar{height:8px;background:#E2E2DF;border-radius:4px;overflow:hidden;margin:11px 0}
.bar span{display:block;height:100%;width:0;background:#1D9E75}
#sum{font-size:16px;font-weight:bold}
#now{font-size:14px;word-break:break-all;min-height:18px}
#log{margin:10px 0 0;padding:0;list-style:none;font-size:13px;color:#737373;max-height:45vh;overflow:auto}
#log li{padding:3px 0;word-break:break-all}
#log li.bad{color:#C0392B}
#pc{margin:0 0 18px}
h2{font-size:16px;margin:0}
button.all{display:block;width:100%;border:0;background:#1D9E75;color:#fff;font-size:17px;font-weight:bold;padding:15px;border-radius:12px;margin-top:12px}
a.zip{display:block;text-align:center;text-decoration:none;background:#1D9E75;color:#fff;font-size:17px;font-weight:bold;padding:15px;border-radius:12px;margin-top:12px}
button.all.sub2{background:#D9F1E7;color:#0F6E56}
p.note{font-size:12.5px;color:#737373;margin:9px 0 4px;line-height:1.5}
#files{margin:8px 0 0;padding:0;list-style:none}
#files li{display:flex;align-items:center;padding:8px 0;border-top:1px solid #E2E2DF}
#files img{width:52px;height:52px;object-fit:cover;border-radius:6px;background:#E2E2DF;margin-right:10px;flex:none}
#files .nm{flex:1;min-width:0;font-size:13px;word-break:break-all}
#files .nm small{display:block;color:#737373;margin-top:2px}
a.get{flex:none;margin-left:8px;padding:8px 13px;border-radius:8px;background:#D9F1E7;color:#0F6E56;font-size:14px;font-weight:bold;text-decoration:none}
</style></head><body><div class=""wrap"">
<h1>브릭뷰 사진 주고받기</h1>
<p class=""sub"">사진과 동영상을 PC의 브릭뷰와 주고받습니다. 전송이 끝날 때까지 이 화면을 켜 두세요.</p>
<div class=""card"" id=""pc""><h2 id=""pch""></h2><a class=""zip"" id=""zip"">한 묶음(ZIP)으로 한 번에 받기</a>
<p class=""note"" id=""zipnote"">묶음 파일은 한 번만 누르면 모두 받아집니다. 받은 뒤 ""내 파일"" 앱의 다운로드에서 눌러 압축을 풀면 사진이 갤러리에 나옵니다.</p>
<button class=""all"" id=""all"">한 장씩 모두 받기</button>
<p class=""note"">받은 것은 휴대폰의 다운로드(Download) 폴더에 저장됩니다. 여러 개를 받을 때 허용을 묻는 창이 뜨면 허용을 눌러 주세요.</p><p class=""note"" id=""msg"" style=""color:#C0392B;display:none""></p><ul id=""files""></ul></div>
<label class=""pick"">PC로 보낼 사진 · 동영상 고르기<input type=""file"" id=""f"" multiple accept=""image/*,video/*""></label>
<div class=""card"" id=""card""><div id=""sum""></div><div class=""bar""><span id=""bar""></span></div><div id=""now""></div><ul id=""log""></ul></div>
</div><script>
var base = location.pathname.replace(/\/+$/, '');
var q = [], busy = false, ok = 0, skip = 0, bad = 0, total = 0, doneBytes = 0, allBytes = 0;
function el(id) { return document.getElementById(id); }
el('f').onchange = function () {
  var fs = this.files;
  for (var i = 0; i < fs.length; i++) { q.push(fs[i]); total++; allBytes += fs[i].size; }
  this.value = '';
  if (!total) return;
  el('card').style.display = 'block';
  if (!busy) next();
};
function log(t, cls) {
  var li = document.createElement('li');
  li.textContent = t;
  if (cls) li.className = cls;
  el('log').insertBefore(li, el('log').firstChild);
}
function paint(cur) { el('bar').style.width = (allBytes ? (doneBytes + cur) / allBytes * 100 : 0) + '%'; }
function next() {
  if (!q.length) {
    busy = false;
    el('now').textContent = '';
    el('sum').textContent = '전송 끝: ' + ok + '개 보냄' + (skip ? ', ' + skip + '개는 PC에 이미 있음' : '') + (bad ? ', ' + bad + '개 실패' : '');
    paint(0);
    return;
  }
  busy = true;
  var f = q.shift();
  el('sum').textContent = (ok + skip + bad + 1) + ' / ' + total + ' 보내는 중';
  el('now').textContent = f.name;
  var qs = '?name=' + encodeURIComponent(f.name) + '&size=' + f.size + '&time=' + (f.lastModified || 0);
  var h = new XMLHttpRequest();
  h.open('GET', base + '/has' + qs);
  h.onload = function () {
    if (h.status != 200) { fail(f, h.responseText); return; }
    if (h.responseText == '1') { skip++; doneBytes += f.size; log(f.name + ' (PC에 이미 있음)'); paint(0); next(); }
    else send(f, qs);
  };
  h.onerror = function () { fail(f); };
  h.send();
}
function send(f, qs) {
  var x = new XMLHttpRequest();
  x.open('POST', base + '/up' + qs);
  x.setRequestHeader('Content-Type', 'application/octet-stream');
  x.upload.onprogress = function (e) { paint(e.loaded); };
  x.onload = function () {
    if (x.status == 200) { ok++; log(f.name); } else { bad++; log(f.name + ' (' + (x.responseText || '실패') + ')', 'bad'); }
    doneBytes += f.size; paint(0); next();
  };
  x.onerror = function () { fail(f); };
  x.send(f);
}
function fail(f, why) {
  bad++; doneBytes += f.size;
  log(f.name + ' (' + (why || 'PC와 연결이 끊겼습니다') + ')', 'bad');
  paint(0); next();
}
function size(b) { return b >= 1048576 ? (b / 1048576).toFixed(1) + 'MB' : Math.max(1, Math.round(b / 1024)) + 'KB'; }
(function () {
  var x = new XMLHttpRequest();
  x.open('GET', base + '/list');
  x.onload = function () {
    var list;
    if (x.status != 200) return;
    try { list = JSON.parse(x.responseText); } catch (e) { return; }
    if (!list.length) return;
    el('pch').textContent = 'PC에서 보낸 것 ' + list.length + '개';
    for (var i = 0; i < list.length; i++) {
      var it = list[i], li = document.createElement('li');
      var im = document.createElement('img');
      im.alt = '';
      im.onerror = function () { this.style.visibility = 'hidden'; };
      if (!it.video) im.src = base + '/thumb/' + it.i;
      li.appendChild(im);
      var nm = document.createElement('div'), sm = document.createElement('small');
      nm.className = 'nm';
      nm.textContent = it.name;
      sm.textContent = (it.video ? '동영상 · ' : '') + size(it.size);
      nm.appendChild(sm);
      li.appendChild(nm);
      var a = document.createElement('a');
      a.className = 'get';
      a.href = base + '/get/' + it.i;
      a.setAttribute('download', it.name);
      a.textContent = '받기';
      a.onclick = (function (id) { return function () { if (!got[id]) this.textContent = '받는 중'; if (!running) watch(); }; })(it.i);
      links[it.i] = a; order.push(it.i);
      li.appendChild(a);
      el('files').appendChild(li);
    }
    var sumSize = 0;
    for (i = 0; i < list.length; i++) sumSize += list[i].size;
    if (list.length < 2) el('all').style.display = 'none';
    if (list.length < 2 || sumSize > 3900000000) { el('zip').style.display = 'none'; el('zipnote').style.display = 'none'; }
    else {
      el('all').className = 'all sub2';
      el('zip').href = base + '/zip';
      el('zip').setAttribute('download', '');
      el('zip').onclick = function () { this.textContent = '묶음 받는 중 (' + size(sumSize) + ')'; watch(); };
    }
    el('pc').style.display = 'block';
  };
  x.send();
})();
var links = {}, order = [], got = {}, busyNow = {}, running = false, watchEnd = 0, watching = false;
function check(done) {
  var x = new XMLHttpRequest();
  x.open('GET', base + '/sent');
  x.onload = function () {
    try {
      var s = JSON.parse(x.responseText), k;
      busyNow = {};
      for (k = 0; k < s.busy.length; k++) busyNow[s.busy[k]] = 1;
      for (k = 0; k < s.done.length; k++) { got[s.done[k]] = 1; if (links[s.done[k]]) links[s.done[k]].textContent = '받음'; }
      if (order.length && !left() && /받는 중/.test(el('zip').textContent)) el('zip').textContent = '묶음을 받았습니다';
    } catch (e) { }
    if (done) done();
  };
  x.onerror = function () { if (done) done(); };
  x.send();
}
function watch() {
  watchEnd = Date.now() + 120000;
  if (watching) return;
  watching = true;
  (function tick() {
    check(function () {
      if (running || Date.now() > watchEnd) { watching = false; return; }
      setTimeout(tick, 1000);
    });
  })();
}
function left() { var n = 0; for (var k = 0; k < order.length; k++) if (!got[order[k]]) n++; return n; }
el('all').onclick = function () {
  if (running) return;
  running = true;
  el('msg').style.display = 'none';
  var k = 0;
  function end(text, why) {
    running = false;
    el('all').textContent = text;
    if (why) { el('msg').textContent = why; el('msg').style.display = 'block'; watch(); }
  }
  function step() {
    while (k < order.length && got[order[k]]) k++;
    if (k >= order.length) { end('모두 받았습니다'); return; }
    var id = order[k], t0 = Date.now();
    el('all').textContent = (order.length - left() + 1) + ' / ' + order.length + ' 받는 중';
    links[id].click();
    (function wait() {
      check(function () {
        if (got[id]) { setTimeout(step, 300); return; }
        if (busyNow[id]) t0 = Date.now();
        if (Date.now() - t0 > 15000) {
          links[id].textContent = '받기';
          end('남은 ' + left() + '개 받기', '휴대폰이 여러 개를 이어서 받는 것을 막았습니다. 화면에 뜨는 창에서 ""허용""을 누른 뒤 위 단추를 다시 누르거나, 남은 것은 ""받기""를 하나씩 눌러 주세요.');
          return;
        }
        setTimeout(wait, 500);
      });
    })();
  }
  check(step);
};
</script></body></html>";

        /// <summary>
        /// Each get returns one complete document as a single string. Nothing in it depends on the
        /// request, since paths are resolved in the browser from location.pathname.
        /// </summary>
        public static string Html
        {
            // Chooses HtmlKo when L.Korean is true. Otherwise it goes through English(), which
            // builds its text on the first call only and returns the cached copy afterwards.
            get { return L.Korean ? HtmlKo : English(); }
        }

        /// <summary>
        /// Cache for the translated page, null until English() first runs. Concurrent first calls
        /// may each build it, but every build yields the same text, so whichever assignment lands
        /// last changes nothing.
        /// </summary>
        private static string english;

        // 영어판은 한국어 문구를 영어 문구로 바꿔 만든다
        private static string English()
        {
            // Later calls skip all 28 replacements and return the stored string, so translation is
            // paid for once per process.
            if (english != null) return english;
            // Starts from the Korean text. HtmlKo itself is never modified, because each Replace
            // returns a new string.
            string t = HtmlKo;
            // Each row is a Korean fragment followed by its English fragment. Fragments include
            // their surrounding JavaScript quotes or regex slashes, so only the intended literal
            // matches. A row that no longer matches the page exactly is silently skipped. The /받는
            // 중/ row rewrites the regex in check(), which must keep matching the ZIP link's busy
            // text. 'Bundle downloading (' still contains "downloading", so the link still
            // switches to 'Bundle downloaded'. An escaped \" here is a plain quote, the same
            // character the verbatim literal writes as a doubled quote.
            string[,] tr = new string[,]
            {
                {"lang=\"ko\"", "lang=\"en\""},
                {"<title>브릭뷰로 보내기</title>", "<title>Send to BrickView</title>"},
                {"브릭뷰 사진 주고받기", "BrickView photo transfer"},
                {"사진과 동영상을 PC의 브릭뷰와 주고받습니다. 전송이 끝날 때까지 이 화면을 켜 두세요.", "Exchange photos and videos with BrickView on your PC. Keep this page open until the transfer is done."},
                {"한 묶음(ZIP)으로 한 번에 받기", "Download all at once (ZIP)"},
                {"묶음 파일은 한 번만 누르면 모두 받아집니다. 받은 뒤 \"내 파일\" 앱의 다운로드에서 눌러 압축을 풀면 사진이 갤러리에 나옵니다.", "One tap downloads everything. Then open it in Downloads in your Files app and extract it to see the photos in your gallery."},
                {"한 장씩 모두 받기", "Download one by one"},
                {"받은 것은 휴대폰의 다운로드(Download) 폴더에 저장됩니다. 여러 개를 받을 때 허용을 묻는 창이 뜨면 허용을 눌러 주세요.", "Downloads are saved in your phone's Download folder. If you are asked to allow multiple downloads, tap Allow."},
                {"PC로 보낼 사진 · 동영상 고르기", "Choose photos · videos to send to the PC"},
                {"'전송 끝: ' + ok + '개 보냄'", "'Done: ' + ok + ' sent'"},
                {"', ' + skip + '개는 PC에 이미 있음'", "', ' + skip + ' already on the PC'"},
                {"', ' + bad + '개 실패'", "', ' + bad + ' failed'"},
                {"' (PC에 이미 있음)'", "' (already on the PC)'"},
                {"'PC와 연결이 끊겼습니다'", "'lost connection to the PC'"},
                {"'PC에서 보낸 것 ' + list.length + '개'", "'From the PC: ' + list.length"},
                {"'동영상 · '", "'video · '"},
                {"'묶음 받는 중 ('", "'Bundle downloading ('"},
                {"'묶음을 받았습니다'", "'Bundle downloaded'"},
                {"'모두 받았습니다'", "'All downloaded'"},
                {"'남은 ' + left() + '개 받기'", "'Download the remaining ' + left()"},
                {"'휴대폰이 여러 개를 이어서 받는 것을 막았습니다. 화면에 뜨는 창에서 \"허용\"을 누른 뒤 위 단추를 다시 누르거나, 남은 것은 \"받기\"를 하나씩 눌러 주세요.'", "'Your phone blocked several downloads in a row. Tap \"Allow\" in the prompt and press the button above again, or tap \"Download\" on each remaining item.'"},
                {"' 보내는 중'", "' sending'"},
                {"' 받는 중'", "' downloading'"},
                {"'받는 중'", "'downloading'"},
                {"/받는 중/", "/downloading/"},
                {"'받음'", "'Done'"},
                {"'받기'", "'Download'"},
                {"'실패'", "'failed'"},
            };
            // Replacements run in table order on the already changed text, so a row can only match
            // what earlier rows left in place. Replace compares ordinally and swaps every
            // occurrence. For example, both '받기' link labels, the initial one and the one restored
            // after a timeout, become 'Download'.
            for (int i = 0; i < tr.GetLength(0); i++) t = t.Replace(tr[i, 0], tr[i, 1]);
            return english = t;
        }
    }
}
