/*
 * The hub page. call(method, params) sends one bridge request over the WebView2 web messages and
 * returns a promise of its result; events from the host go to the handlers in `on`. The page keeps
 * the app.ready data in S and redraws the part that changed.
 */
'use strict';
const $ = s => document.querySelector(s);
const h = (tag, props, ...kids) => {
  const e = document.createElement(tag);
  for (const [k, v] of Object.entries(props || {})) {
    if (k.startsWith('on')) e.addEventListener(k.slice(2), v); else e[k] = v;
  }
  e.append(...kids.flat().filter(k => k != null && k !== false));
  return e;
};
const btn = (label, fn) => h('button', { onclick: fn }, label);

// --- bridge ---
const wv = window.chrome.webview;
const pending = new Map();
let seq = 0;
function call(method, params) {
  return new Promise((resolve, reject) => {
    const id = ++seq;
    pending.set(id, { resolve, reject });
    wv.postMessage(JSON.stringify({ jsonrpc: '2.0', id, method, params: params || {} }));
  }).catch(err => { toast({ text: err.message || String(err), actions: [] }); throw err; });
}
window.addEventListener('unhandledrejection', e => { if (e.reason && e.reason.code) e.preventDefault(); });
wv.addEventListener('message', e => {
  const m = typeof e.data === 'string' ? JSON.parse(e.data) : e.data;
  const p = m.id != null && pending.get(m.id);
  if (p) { pending.delete(m.id); if (m.error) p.reject(m.error); else p.resolve(m.result); }
  else if (m.method && on[m.method]) on[m.method](m.params);
});

// --- state ---
const S = { providers: [], settings: null, chats: [], wallpapers: [], updates: null, prompts: [], web: [],
  chat: null, live: {}, tab: null, webMode: false, lastSend: null };
const WEB_IDS = ['web:claude', 'web:chatgpt'];
const PERMS = ['readOnly', 'acceptEdits', 'bypassAll'];
const upsert = (list, item) => { const i = list.findIndex(x => x.id === item.id); if (i < 0) list.push(item); else list[i] = item; };

// --- events ---
const on = {
  'provider.status': p => { upsert(S.providers, p); renderTargets(); if (S.tab === 'tools') renderDrawer(); },
  'notice': n => toast(n),
  'chat.updated': c => { upsert(S.chats, c); renderChats(); },
  'reply.started': r => { S.live[r.replyId] = { status: 'streaming', text: '', steps: [] }; if (S.chat && S.chat.id === r.chatId) openChat(r.chatId); },
  'reply.delta': r => live(r.replyId, { text: r.text }),
  'reply.step': r => { const l = live(r.replyId, {}); l.steps = [...(l.steps || []), r.step]; renderChat(); },
  'reply.done': r => live(r.replyId, { text: r.text, status: r.status, usage: r.usage, durationMs: r.durationMs }),
  'reply.error': r => { live(r.replyId, { status: 'failed', error: r.notice.text }); toast(r.notice); },
  'updates.status': u => { S.updates = u; if (S.tab === 'updates') renderDrawer(); },
  'hotkey.pressed': () => $('#text').focus(),
  'ui.newChat': () => newChat(),
  'web.externalPlaced': e => { if (!e.placed) toast({ text: e.id + ' はブラウザで開きました（並べられず）。', actions: [] }); },
};
function live(id, patch) { const l = Object.assign(S.live[id] || (S.live[id] = {}), patch); renderChat(); return l; }

// --- window controls ---
$('#drag').onmousedown = e => { if (e.button === 0) call('window.startDrag', {}); };
$('#drag').ondblclick = () => call('window.maximize', {});
$('#min').onclick = () => call('window.minimize', {});
$('#max').onclick = () => call('window.maximize', {});
$('#x').onclick = () => call('window.close', {});
$('#top').onclick = e => { const on = !e.target.classList.contains('on'); e.target.classList.toggle('on', on); call('window.setTopmost', { on }); };
document.addEventListener('click', e => {
  const a = e.target.closest('a[href^="http"]');
  if (a) { e.preventDefault(); call('link.open', { url: a.href }); }
});

// --- notices ---
function toast(n) {
  const el = h('div', { className: 'toast' }, h('div', {}, n.text),
    h('div', { className: 'row' }, (n.actions || []).map(a => btn(a.label, () => { el.remove(); act(a.id, n.providerId); })),
      btn('閉じる', () => el.remove())));
  $('#toasts').append(el);
  setTimeout(() => el.remove(), 15000);
}
function act(id, providerId) {
  if (id === 'openSettings') return openTab('settings');
  if (id === 'reenterKey' || id === 'pickModel') return openTab('tools');
  if (id === 'openBilling') return call('provider.openSite', { providerId, which: 'billing' });
  if (id === 'installHelp') return call('provider.openSite', { providerId, which: 'install' });
  if (id === 'login') return call('provider.login', { providerId });
  if (id === 'pickFolder') return call('provider.pickFolder', { providerId });
  if (id === 'startServer') return call('provider.startOllama', {});
  if (id === 'newChat') return newChat();
  if ((id === 'resend' || id === 'resendWithEdits') && S.lastSend) {
    const s = S.lastSend;
    if (id === 'resendWithEdits') s.targets = s.targets.map(t => ({ providerId: t.providerId, mode: 'work', permission: 'acceptEdits' }));
    return sendChat(s.chatId, s.text, s.targets);
  }
}

// --- chats ---
function renderChats() {
  const show = $('#arch').checked;
  const list = S.chats.filter(c => show || !c.archived).sort((a, b) => (b.pinned ? 1 : 0) - (a.pinned ? 1 : 0));
  $('#chats').replaceChildren(...list.map(c => h('div', { className: 'chat' + (S.chat && S.chat.id === c.id ? ' cur' : ''), onclick: () => { if (S.webMode) setWebMode(false); openChat(c.id); } },
    h('span', { title: c.title }, (c.pinned ? '📌 ' : '') + c.title),
    btn('✎', e => { e.stopPropagation(); const title = prompt('新しい名前', c.title); if (title != null) call('chat.rename', { chatId: c.id, title }).then(x => { upsert(S.chats, x); if (S.chat && S.chat.id === x.id) { S.chat.title = x.title; renderChat(); } renderChats(); }); }),
    btn(c.pinned ? '留め外す' : '留める', e => { e.stopPropagation(); call('chat.pin', { chatId: c.id, pinned: !c.pinned }).then(x => { upsert(S.chats, x); renderChats(); }); }),
    btn(c.archived ? '戻す' : 'しまう', e => { e.stopPropagation(); call('chat.archive', { chatId: c.id, archived: !c.archived }).then(x => { upsert(S.chats, x); renderChats(); }); }),
    btn('🗑', e => { e.stopPropagation(); if (confirm('消しますか？')) call('chat.delete', { chatId: c.id }).then(() => { S.chats = S.chats.filter(x => x.id !== c.id); if (S.chat && S.chat.id === c.id) newChat(); renderChats(); }); }))));
}
$('#arch').onchange = () => call('chat.list', {}).then(list => { S.chats = list; renderChats(); });
function openChat(chatId) { return call('chat.open', { chatId }).then(c => { S.chat = c; renderChat(); renderChats(); }); }
function newChat() { S.chat = null; renderChat(); renderChats(); $('#text').focus(); }
$('#new').onclick = newChat;

const linkify = text => text.split(/(https?:\/\/[^\s<>"')]+)/).map((t, i) => i % 2 ? h('a', { href: t }, t) : t);
function renderChat() {
  const c = S.chat;
  if (!c) return $('#chat').replaceChildren(h('p', { className: 'meta' }, '送り先を選んで、質問を入れてください。'));
  $('#chat').replaceChildren(h('h3', {}, c.title), ...c.turns.map(t => h('div', { className: 'turn' },
    h('div', { className: 'prompt' }, t.prompt),
    h('div', { className: 'replies' }, t.replies.map(r => {
      const l = Object.assign({}, r, S.live[r.id]);
      const p = S.providers.find(x => x.id === r.provider) || { name: r.provider, initials: '?', color: '#666' };
      const running = l.status === 'pending' || l.status === 'streaming';
      return h('div', { className: 'reply' },
        h('div', { className: 'meta' }, h('span', { className: 'dot', style: 'background:' + p.color }, p.initials), p.name + ' ' + (r.model || '') + ' · ' + l.status
          + (l.durationMs ? ' · ' + (l.durationMs / 1000).toFixed(1) + '秒' : '') + (l.usage ? ` · ${l.usage.inputTokens}/${l.usage.outputTokens} tok` : '')),
        h('div', { className: 'steps' }, (l.steps || []).map(s => h('div', {}, '▸ ' + s.kind + ': ' + s.summary))),
        h('div', { className: 'text' }, linkify(l.text || '')),
        l.error && h('div', { className: 'meta' }, l.error),
        h('div', { className: 'row' },
          running && btn('止める', () => call('chat.stop', { chatId: c.id, providerId: r.provider })),
          btn(r.saved ? '★ 保存済み' : '☆ 保存', () => call('reply.save', { replyId: r.id, saved: !r.saved }).then(() => { r.saved = !r.saved; renderChat(); })),
          btn('写す', () => navigator.clipboard.writeText(l.text || ''))));
    })))));
  $('#chat').scrollTop = 1e9;
}

// --- composer ---
function renderTargets() {
  const checked = new Set([...document.querySelectorAll('#targets input:checked')].map(i => i.value));
  const item = (id, name, color, initials) => h('label', { className: 'row' },
    h('input', { type: 'checkbox', value: id, checked: checked.has(id) }), h('span', { className: 'dot', style: 'background:' + color }, initials), name);
  $('#targets').replaceChildren(...S.providers.filter(p => p.enabled).map(p => item(p.id, p.name, p.color, p.initials)),
    ...S.web.filter(w => w.enabled).map(w => item(w.id, w.name + '（Web）', w.color, w.initials)));
}
function sendChat(chatId, text, targets) {
  S.lastSend = { chatId, text, targets };
  return call('chat.send', { chatId, text, targets }).then(r => openChat(r.chatId).then(() => r.chatId));
}
async function send() {
  const text = $('#text').value;
  const ids = [...document.querySelectorAll('#targets input:checked')].map(i => i.value);
  const webIds = ids.filter(id => id.startsWith('web:'));
  const mode = $('#mode').value;
  const targets = ids.filter(id => !id.startsWith('web:')).map(providerId => ({ providerId, mode }));
  if (!text.trim() || !ids.length) return toast({ text: '送り先と質問を入れてください。', actions: [] });
  let chatId = S.chat ? S.chat.id : null;
  if (targets.length) chatId = await sendChat(chatId, text, targets);
  if (webIds.length) {
    const r = await call('web.send', { text, targets: webIds, chatId });
    if (r.copied.length) toast({ text: '質問を写しました。開いたページに貼ってください。', actions: [] });
    if (r.opened.length) setWebMode(true);
    if (!targets.length) await openChat(r.chatId);
  }
  $('#text').value = '';
}
$('#send').onclick = send;
$('#stop').onclick = () => S.chat && call('chat.stop', { chatId: S.chat.id });
$('#text').onkeydown = e => {
  if (e.key !== 'Enter' || e.isComposing) return;
  const ctrl = S.settings && S.settings.ctrlEnterToSend;
  if (ctrl ? e.ctrlKey : !e.shiftKey && !e.ctrlKey) { e.preventDefault(); send(); }
};

// --- web panels ---
function setWebMode(onOff) {
  S.webMode = onOff;
  document.body.classList.toggle('webmode', onOff);
  $('#tabs [data-t=web]').classList.toggle('on', onOff);
  layoutWeb();
}
function layoutWeb() {
  const inside = S.webMode ? S.web.filter(w => w.enabled && !w.external) : [];
  const box = $('#web').getBoundingClientRect();
  const each = box.width / Math.max(inside.length, 1);
  $('#web').replaceChildren(...(inside.length ? [] : [h('p', { className: 'meta' }, '中で開く Webパネルがありません。')]));
  const panels = inside.map((w, i) => ({ id: w.id, x: box.left + i * each, y: box.top, width: Math.max(each, 1), height: Math.max(box.height, 1) }));
  call('web.layout', { panels });
}
window.addEventListener('resize', () => { if (S.webMode) layoutWeb(); });
function saveWeb(id, patch) { return call('web.set', { id, patch }).then(v => { upsert(S.web, v); renderTargets(); renderDrawer(); if (S.webMode) layoutWeb(); }); }

// --- drawer tabs ---
document.querySelectorAll('#tabs button').forEach(b => b.onclick = () => {
  if (b.dataset.t !== 'web') return openTab(b.dataset.t);
  setWebMode(!S.webMode);
  if (S.webMode !== (S.tab === 'web')) openTab('web');
});
function openTab(t) {
  S.tab = S.tab === t ? null : t;
  $('#drawer').classList.toggle('open', !!S.tab);
  document.querySelectorAll('#tabs button').forEach(b => b.classList.toggle('on', b.dataset.t === S.tab || (b.dataset.t === 'web' && S.webMode)));
  renderDrawer();
  if (S.webMode) layoutWeb();
}
function renderDrawer() {
  if (!S.tab) return;
  const a = document.activeElement; // 文字を入れている最中は描き直さない
  if ($('#drawer').contains(a) && (a.tagName === 'TEXTAREA' || a.tagName === 'INPUT' && /text|password/.test(a.type))) return;
  $('#drawer').replaceChildren(...({ tools: toolsView, prompts: promptsView, settings: settingsView, updates: updatesView, web: webView })[S.tab]());
}
const setProvider = p => { upsert(S.providers, p); renderTargets(); renderDrawer(); };
const sel = (values, cur, onchange) => h('select', { onchange: e => onchange(e.target.value) }, values.map(x => h('option', { value: x, selected: x === cur }, x)));

function toolsView() {
  const local = h('input', { placeholder: 'http://192.168.1.20:11434/v1' });
  return [h('h3', {}, 'ツール'),
    h('div', { className: 'row' }, btn('見直す', () => call('provider.refreshLocal', {}).then(list => { S.providers = list; renderTargets(); renderDrawer(); })),
      btn('Ollama を起こす', () => call('provider.startOllama', {}))),
    h('div', { className: 'row' }, local,
      btn('足す', () => call('provider.addLocalServer', { baseUrl: local.value }).then(list => { S.providers = list; renderTargets(); renderDrawer(); })),
      btn('外す', () => call('provider.removeLocalServer', { baseUrl: local.value }).then(list => { S.providers = list; renderTargets(); renderDrawer(); }))),
    ...S.providers.map(p => {
      const providerId = p.id, key = h('input', { type: 'password', placeholder: 'API キー' });
      return h('div', { className: 'card' },
        h('div', {}, h('span', { className: 'dot', style: 'background:' + p.color }, p.initials), h('b', {}, p.name), ' · ' + p.state),
        h('div', { className: 'meta' }, p.detail, p.note ? ' · ' + p.note : '', p.cli ? ` · ${p.cli.path} ${p.cli.version}` : ''),
        h('label', { className: 'row' }, h('input', { type: 'checkbox', checked: p.enabled, onchange: e => call('provider.setEnabled', { providerId, enabled: e.target.checked }).then(setProvider) }), '使う'),
        p.key && h('div', { className: 'row' }, key, p.key.isSet ? '…' + p.key.last4 : '未設定',
          btn('保存', () => call('provider.setKey', { providerId, key: key.value }).then(r => toast({ text: p.name + ': キーを確かめました（モデル ' + r.models.length + ' 件）。', actions: [] }))),
          btn('確かめる', () => call('provider.testKey', { providerId }).then(() => toast({ text: p.name + ': キーは使えます。', actions: [] }))),
          btn('消す', () => call('provider.removeKey', { providerId }).then(setProvider)),
          btn('キーの取得', () => call('provider.openSite', { providerId, which: 'key' })),
          btn('料金', () => call('provider.openSite', { providerId, which: 'billing' }))),
        h('div', { className: 'row' }, 'モデル', sel([...new Set([p.model, ...(p.models || [])])].filter(Boolean), p.model, model => call('provider.setModel', { providerId, model }).then(setProvider)),
          btn('一覧', () => call('provider.listModels', { providerId }).then(models => setProvider(Object.assign({}, p, { models }))))),
        h('div', { className: 'row' }, '権限', sel(PERMS, p.permission, permission => call('provider.setPermission', { providerId, permission }).then(setProvider))),
        h('div', { className: 'row' }, '作業フォルダ', h('span', { className: 'meta' }, p.workingDir || '未設定'),
          btn('選ぶ', () => call('provider.pickFolder', { providerId }).then(r => r.path && setProvider(Object.assign({}, p, { workingDir: r.path }))))),
        p.setup && h('div', { className: 'row' }, (p.setup.installed ? '入っています ' + (p.setup.version || '') : '入っていません'),
          p.setup.loggedIn === false && btn('ログイン', () => call('provider.login', { providerId })),
          p.setup.canInstall && btn('入れる', () => call('provider.install', { providerId })),
          btn('入れ方', () => call('provider.openSite', { providerId, which: 'install' }))));
    })];
}

function promptsView() {
  const f = { id: null, title: h('input', { placeholder: '名前' }), category: h('input', { placeholder: '分類' }), body: h('textarea', { rows: 4, placeholder: '本文' }) };
  const save = () => call('prompts.save', { id: f.id, title: f.title.value, body: f.body.value, category: f.category.value })
    .then(p => { upsert(S.prompts, p); renderDrawer(); });
  return [h('h3', {}, '定型文'), f.title, f.category, f.body, h('div', { className: 'row' }, btn('保存', save), btn('新しく', renderDrawer)),
    btn('読み直す', () => call('prompts.list', {}).then(list => { S.prompts = list; renderDrawer(); })),
    ...S.prompts.map(p => h('div', { className: 'card' }, h('b', {}, p.title), ' ', h('span', { className: 'meta' }, p.category),
      h('div', { className: 'row' }, btn('入れる', () => { $('#text').value += p.body; $('#text').focus(); }),
        btn('直す', () => { f.id = p.id; f.title.value = p.title; f.category.value = p.category; f.body.value = p.body; }),
        btn('消す', () => call('prompts.delete', { id: p.id }).then(() => { S.prompts = S.prompts.filter(x => x.id !== p.id); renderDrawer(); })))))];
}

const FLAGS = { closeToTray: '閉じるとトレイにしまう', ctrlEnterToSend: 'Ctrl+Enter で送る', recordHistory: '履歴を残す',
  autoDataUpdates: 'データを自動で更新', autoAppUpdates: 'アプリを自動で更新', lightweight: '軽くする' };
function setSettings(patch) { return call('settings.set', { patch }).then(applySettings); }
function applySettings(s) {
  S.settings = s;
  const w = s.wallpaper, builtIn = S.wallpapers.find(x => x.id === w.id);
  const url = w.id === 'custom' ? w.customUrl : builtIn && builtIn.url;
  $('#bg').style.backgroundImage = url ? `url("${url}")` : 'none';
  $('#dim').style.opacity = w.dim / 100;
  document.body.style.setProperty('--blur', `blur(${w.blur}px)`);
  renderDrawer();
}
function settingsView() {
  const s = S.settings, hotkey = h('input', { value: s.hotkey });
  const range = (name, max) => h('label', { className: 'row' }, name, h('input', { type: 'range', min: 0, max, value: s.wallpaper[name],
    onchange: e => setSettings({ wallpaper: { [name]: +e.target.value } }) }));
  return [h('h3', {}, '設定'),
    ...Object.entries(FLAGS).map(([k, label]) => h('label', { className: 'row' }, h('input', { type: 'checkbox', checked: s[k], onchange: e => setSettings({ [k]: e.target.checked }) }), label)),
    h('div', { className: 'row' }, '呼び出しキー', hotkey, btn('保存', () => setSettings({ hotkey: hotkey.value }))),
    h('div', { className: 'row' }, '背景', h('select', { onchange: e => call('wallpaper.set', { id: e.target.value }).then(applySettings) },
      [...S.wallpapers, ...(s.wallpaper.customUrl ? [{ id: 'custom', name: '自分の画像' }] : [])].map(w => h('option', { value: w.id, selected: w.id === s.wallpaper.id }, w.name))),
      btn('画像を選ぶ', () => call('wallpaper.pickCustom', {}).then(applySettings))),
    range('blur', 48), range('dim', 70),
    h('div', { className: 'row' }, btn('設定を読み直す', () => call('settings.get', {}).then(applySettings)))];
}

function updatesView() {
  const u = S.updates, a = u && u.appUpdate;
  return [h('h3', {}, '更新'), h('div', {}, 'アプリ ' + (u ? u.appVersion : '?') + ' · データ ' + (u && u.dataVersion != null ? u.dataVersion : '-') + ' (' + (u ? u.dataStatus : '') + ')'),
    a ? h('div', {}, '新しい版 ' + a.version + (a.ready ? ' の準備ができました' : ' を受け取り中 ' + a.progress + '%')) : '',
    h('div', { className: 'row' }, btn('今すぐ確かめる', () => call('updates.checkNow', {}).then(on['updates.status'])),
      a && a.ready && btn('入れ替えて起動し直す', () => call('updates.applyApp', {}).then(r => r.applied || toast({ text: '返答中は入れ替えられません。あとでどうぞ。', actions: [] }))))];
}

function webView() {
  return [h('h3', {}, 'Webパネル'), btn('読み直す', () => call('web.list', {}).then(list => { S.web = list; renderTargets(); renderDrawer(); })),
    ...WEB_IDS.map(id => {
      const w = S.web.find(x => x.id === id), tpl = h('input', { value: w ? w.urlTemplate : '', placeholder: 'https://…{q}' });
      return h('div', { className: 'card' }, h('b', {}, w ? w.name : id), w && h('div', { className: 'meta' }, w.note),
        h('label', { className: 'row' }, h('input', { type: 'checkbox', checked: !!(w && w.enabled), onchange: e => saveWeb(id, { enabled: e.target.checked }) }), '使う'),
        w && h('label', { className: 'row' }, h('input', { type: 'checkbox', checked: w.external, onchange: e => saveWeb(id, { external: e.target.checked }) }), 'ふだんのブラウザで開く'),
        w && h('div', { className: 'row' }, tpl, btn('保存', () => saveWeb(id, { urlTemplate: tpl.value }))),
        w && h('div', { className: 'row' }, btn('ホーム', () => call('web.home', { id })), btn('再読込', () => call('web.reload', { id })), btn('戻る', () => call('web.back', { id }))));
    })];
}

// --- start ---
call('app.ready', {}).then(r => {
  Object.assign(S, { providers: r.providers, chats: r.chats, wallpapers: r.wallpapers, updates: r.updates, prompts: r.prompts, web: r.webPanels });
  applySettings(r.settings);
  renderChats(); renderTargets(); renderChat();
  if (!r.settings.firstRunCompleted) { openTab('tools'); setSettings({ firstRunCompleted: true }); }
});
