// 直播中控台桥接脚本：由 ConsoleService.BridgeScript 替换占位符后注入各平台页面。
// 每次导航完成都会再注入一次，所以必须幂等；DOM 未就绪时靠轮询等它出现。
// 回传给宿主：hello（接入）、state（约 2 秒一次的页面识别状态）、chat（只发新弹幕）。
(function () {
  if (window.__ytBridge) return;
  if (window.top !== window) return;                 // 只在顶层页面工作
  if (!(window.chrome && window.chrome.webview)) return;
  window.__ytBridge = true;

  var CFG = __YT_CFG__;
  var PREVIEW = __YT_PREVIEW__;

  function post(kind, data) {
    var m = data || {};
    m.__ytBridge = true;
    m.kind = kind;
    try { window.chrome.webview.postMessage(JSON.stringify(m)); } catch (e) { }
  }

  function txt(el) { return el ? (el.innerText || el.textContent || '').replace(/\s+/g, ' ').trim() : ''; }

  function visible(el) {
    if (!el || !el.getBoundingClientRect) return false;
    var r = el.getBoundingClientRect();
    return r.width > 0 && r.height > 0;
  }

  // 按选择器列表依次找，返回第一个命中的（可见优先）
  function first(sels, root) {
    root = root || document;
    var fallback = null;
    for (var i = 0; i < (sels || []).length; i++) {
      var list;
      try { list = root.querySelectorAll(sels[i]); } catch (e) { continue; }
      for (var j = 0; j < list.length; j++) {
        if (visible(list[j])) return list[j];
        if (!fallback) fallback = list[j];
      }
    }
    return fallback;
  }

  // 弹幕条目：第一个能匹配到元素的选择器
  function chatItems() {
    var sels = CFG.chatItems || [];
    for (var i = 0; i < sels.length; i++) {
      var list;
      try { list = document.querySelectorAll(sels[i]); } catch (e) { continue; }
      if (list.length) return Array.prototype.slice.call(list);
    }
    return [];
  }

  function parseItem(el) {
    var a = txt(first(CFG.chatAuthor, el)).replace(/[:：]\s*$/, '');
    var tEl = first(CFG.chatText, el);
    var t = tEl ? txt(tEl) : txt(el);
    if (!tEl && a && t.indexOf(a) === 0) t = t.slice(a.length).replace(/^[:：\s]+/, '');
    return { a: a.slice(0, 40), t: t.slice(0, 200) };
  }

  // 只发新弹幕：记住每个条目元素上次的内容（列表复用元素时内容变了也算新）
  var seen = new WeakMap();
  var primed = false;
  function scanChat() {
    var list = chatItems();
    var out = [];
    for (var i = 0; i < list.length; i++) {
      var it = parseItem(list[i]);
      if (!it.t) continue;
      var sig = it.a + '\u0001' + it.t;
      if (seen.get(list[i]) === sig) continue;
      seen.set(list[i], sig);
      if (primed) out.push(it);
    }
    primed = true;                                    // 接入前已有的历史弹幕不补发
    if (out.length) post('chat', { items: out });
  }

  function replyBox() { return first(CFG.replyBox); }
  function sendBtn() { return first(CFG.sendBtn); }
  function video() { return first(CFG.videoSel); }

  // 找可点击、文字含组件关键词的控件（按钮文字要短，避免命中整块区域）
  function findComponent(comp) {
    var nodes = document.querySelectorAll('button, [role="button"], a, [class*="btn"], [class*="button"], span, div');
    var best = null;
    for (var i = 0; i < nodes.length; i++) {
      var el = nodes[i];
      var s = (el.textContent || '').replace(/\s+/g, ' ').trim();
      if (!s || s.length > 12 || !visible(el)) continue;
      for (var k = 0; k < (comp.keys || []).length; k++) {
        if (s.indexOf(comp.keys[k]) >= 0) {
          // 优先真正的按钮，其次最内层元素
          if (!best || /^(BUTTON|A)$/.test(el.tagName) || best.contains(el)) best = el;
          break;
        }
      }
    }
    return best;
  }

  // 在线人数：页面文字里找「N人在线 / 在线N / N人观看」，支持「1.2万」
  function people() {
    var s = (document.body && document.body.innerText || '').slice(0, 20000);
    var m = s.match(/([\d.]+)\s*(万|w|W)?\s*人\s*(在线|观看|在看)/) || s.match(/(?:在线|观看)(?:人数)?[:：\s]*([\d.]+)\s*(万|w|W)?/);
    if (!m) return 0;
    var n = parseFloat(m[1]);
    if (!isFinite(n)) return 0;
    if (m[2]) n *= 10000;
    return Math.round(n);
  }

  function state() {
    var v = video();
    var comps = (CFG.components || []).map(function (c) {
      var el = findComponent(c);
      return { id: c.id, label: c.label, found: !!el, name: el ? txt(el) : '' };
    });
    var vsrc = v ? (v.currentSrc || v.src || '') : '';
    post('state', {
      people: people(),
      chatFound: chatItems().length > 0,
      replyFound: !!replyBox(),
      sendFound: !!sendBtn(),
      videoFound: !!v,
      videoPlaying: !!v && !v.paused && !v.ended && v.readyState > 2,
      previewUrl: /^https?:/i.test(vsrc) ? vsrc : '',
      url: location.href,
      title: document.title || '',
      components: comps
    });
  }

  // 回填回复框并发送；返回简短状态字符串（宿主按是否含 "sent" 判定发出）
  window.__ytReply = function (text) {
    var box = replyBox();
    if (!box) return 'no-box';
    text = String(text == null ? '' : text);
    box.focus();
    if (box.isContentEditable) {
      document.execCommand('selectAll', false, null);
      document.execCommand('insertText', false, text);
    } else {
      // 受控输入框（React/Vue）要走原生 setter 再派发 input 事件
      var proto = box.tagName === 'TEXTAREA' ? HTMLTextAreaElement.prototype : HTMLInputElement.prototype;
      var setter = Object.getOwnPropertyDescriptor(proto, 'value').set;
      setter.call(box, text);
      box.dispatchEvent(new Event('input', { bubbles: true }));
      box.dispatchEvent(new Event('change', { bubbles: true }));
    }
    var btn = sendBtn();
    if (btn) {
      setTimeout(function () { btn.click(); }, 120);
      return 'sent';
    }
    // 没有发送按钮：模拟回车
    ['keydown', 'keypress', 'keyup'].forEach(function (t) {
      box.dispatchEvent(new KeyboardEvent(t, { key: 'Enter', code: 'Enter', keyCode: 13, which: 13, bubbles: true }));
    });
    return 'sent-enter';
  };

  window.__ytClickComponent = function (id) {
    var comp = (CFG.components || []).filter(function (c) { return c.id === id; })[0];
    if (!comp) return 'no-component';
    var el = findComponent(comp);
    if (!el) return 'not-found';
    el.click();
    return 'ok:' + txt(el);
  };

  // 预览屏：只看直播画面，视频铺满窗口
  function applyPreview() {
    if (!PREVIEW || document.getElementById('__yt_preview_style')) return;
    var v = video();
    if (!v || !document.head) return;
    v.setAttribute('data-yt-preview', '1');
    var st = document.createElement('style');
    st.id = '__yt_preview_style';
    st.textContent = 'video[data-yt-preview]{position:fixed!important;inset:0!important;width:100vw!important;height:100vh!important;' +
      'z-index:2147483647!important;background:#000!important;object-fit:contain!important;}';
    document.head.appendChild(st);
  }

  post('hello', { url: location.href });
  setInterval(function () { try { scanChat(); } catch (e) { } }, 1000);
  setInterval(function () { try { state(); applyPreview(); } catch (e) { } }, 2000);
})();
