'use strict';
// ZaldaLin's view. It talks only to MainForm: {op, rid, …} goes out, and in come answers
// {ev:'re', rid, ok, data | error} and events {ev:'engine'|'lib'|'hits'|'seen'|'scheme', …}.

// Every string of each language, in one table.
const T = {
  en: {
    home: 'Home', pc: 'This PC', web: 'Web', fonts: 'Fonts', engines: 'Engines', go: 'Search', close: 'Close', langBtn: 'عربي',
    qHome: 'Search the web for pictures and videos', qPc: 'Search this PC', qWeb: 'Search the web', qFonts: 'Find a font',
    kAll: 'All', kPicture: 'Pictures', kVideo: 'Videos', allFolders: 'All folders', addFolder: 'Add a folder…',
    foundBy: 'Found by', none: 'None', all: 'All', size: 'Size', sAny: 'Any size', sLarge: 'Large', sLargest: 'Largest first',
    sens: 'Sensitive…', sensTitle: '{0} sensitive pictures blurred: click to show or blur them',
    veil: 'Download photo search to see it', featured: 'Featured pictures', marks: 'Bookmarks', recent: 'Recent searches',
    noMarks: 'Nothing bookmarked yet.', noRecent: 'No searches yet.',
    engNote: 'Found by file names only: download photo search by words to find photos by what they show.',
    stScan: 'Looking through your folders… {0} found', stThumbs: 'Making thumbnails: {0} of {1}',
    stPrep: 'Preparing photos: {0} of {1}', stCount: '{0} pictures and videos', stFound: '{0} found for “{1}”',
    wBusy: 'Searching… {0} so far', wDone: '{0} results for “{1}”',
    explicit: 'ZaldaLin does not search for explicit pictures.', nothing: 'Nothing found.', noPc: 'No pictures or videos in these folders yet.',
    failed: 'That did not work: {0}', save: 'Save', saved: 'Saved to {0}', bookmark: 'Bookmark', forget: 'Forget',
    forgotten: 'Forgotten: it will not show again until it changes.', by: 'by {0}', added: 'Added {0}',
    fontsPc: 'On this PC ({0})', fontsGoogle: 'Google Fonts ({0})', install: 'Install', installing: 'Installing…',
    installedN: 'Installed ({0} files)', arabic: 'Arabic', loading: 'Loading…',
    scheme: 'Light or dark: {0}', schAuto: 'as the system', schLight: 'light', schDark: 'dark',
    engTitle: 'Photo search by words', installed: 'Installed', notInstalled: 'Not installed',
    engAbout: 'Finds your photos by what they show, in English and Arabic, and screens pictures from the web. One download of {0} MB; after that it works offline.',
    download: 'Download', cont: 'Continue', pause: 'Pause', remove: 'Remove', keep: 'Keep it', retry: 'Try again',
    eNone: 'Not on this PC yet.', eStarting: 'Starting…', eDown: '{0} MB of {1} MB · {2} · {3} left', eDownSlow: '{0} MB of {1} MB',
    eRetry: 'The connection dropped. Trying again in {0} s', ePaused: 'Paused at {0} MB of {1} MB. Continue when you like.',
    eCheck: 'Checking the download…', eReady: 'Photo search by words is ready.',
    eAsk: 'Remove photo search by words from this PC? Searching by words stops until it is downloaded again.',
    errSpace: 'Not enough free space: it needs {0} MB and this PC has {1} MB free.',
    errNet: 'The download could not reach its server. Check the connection, then try again.',
    errCheck: 'The downloaded files did not pass their check, so nothing was installed. Try again later.',
    perSec: '{0} MB/s', sec: '{0} s', min: '{0} min', hour: '{0} h {1} min',
  },
  ar: {
    home: 'الرئيسية', pc: 'هذا الجهاز', web: 'الويب', fonts: 'الخطوط', engines: 'المحركات', go: 'بحث', close: 'إغلاق', langBtn: 'English',
    qHome: 'ابحث في الويب عن صور ومقاطع فيديو', qPc: 'ابحث في هذا الجهاز', qWeb: 'ابحث في الويب', qFonts: 'ابحث عن خط',
    kAll: 'الكل', kPicture: 'صور', kVideo: 'فيديو', allFolders: 'كل المجلدات', addFolder: 'إضافة مجلد…',
    foundBy: 'المصادر', none: 'لا شيء', all: 'الكل', size: 'الحجم', sAny: 'أي حجم', sLarge: 'كبيرة', sLargest: 'الأكبر أولاً',
    sens: 'حساسة…', sensTitle: '{0} صور حساسة مموهة: انقر لإظهارها أو تمويهها',
    veil: 'نزّل البحث في الصور لرؤيتها', featured: 'صور مختارة', marks: 'المحفوظات', recent: 'عمليات البحث الأخيرة',
    noMarks: 'لا شيء محفوظ بعد.', noRecent: 'لا عمليات بحث بعد.',
    engNote: 'البحث بأسماء الملفات فقط: نزّل البحث في الصور بالكلمات لتجد الصور بما تُظهره.',
    stScan: 'جارٍ البحث في مجلداتك… {0}', stThumbs: 'جارٍ إنشاء المصغرات: {0} من {1}',
    stPrep: 'تحضير الصور: {0} من {1}', stCount: '{0} صورة وفيديو', stFound: '{0} نتيجة لـ «{1}»',
    wBusy: 'جارٍ البحث… {0} حتى الآن', wDone: '{0} نتيجة لـ «{1}»',
    explicit: 'لا يبحث ZaldaLin عن الصور الفاضحة.', nothing: 'لم يُعثر على شيء.', noPc: 'لا صور ولا فيديو في هذه المجلدات بعد.',
    failed: 'لم ينجح ذلك: {0}', save: 'حفظ', saved: 'حُفظ في {0}', bookmark: 'حفظ في المحفوظات', forget: 'إخفاء',
    forgotten: 'أُخفي: لن يظهر حتى يتغير.', by: 'تصوير {0}', added: 'أُضيف {0}',
    fontsPc: 'على هذا الجهاز ({0})', fontsGoogle: 'خطوط Google ‏({0})', install: 'تثبيت', installing: 'جارٍ التثبيت…',
    installedN: 'ثُبّت ({0} ملفات)', arabic: 'عربي', loading: 'جارٍ التحميل…',
    scheme: 'فاتح أو داكن: {0}', schAuto: 'كالنظام', schLight: 'فاتح', schDark: 'داكن',
    engTitle: 'البحث في الصور بالكلمات', installed: 'مثبّت', notInstalled: 'غير مثبّت',
    engAbout: 'يجد صورك بما تُظهره، بالعربية والإنجليزية، ويفحص صور الويب. تنزيل واحد بحجم {0} ميغابايت، ثم يعمل دون اتصال.',
    download: 'تنزيل', cont: 'متابعة', pause: 'إيقاف مؤقت', remove: 'إزالة', keep: 'إبقاء', retry: 'إعادة المحاولة',
    eNone: 'ليس على هذا الجهاز بعد.', eStarting: 'جارٍ البدء…', eDown: '{0} من {1} ميغابايت · {2} · باقٍ {3}', eDownSlow: '{0} من {1} ميغابايت',
    eRetry: 'انقطع الاتصال. إعادة المحاولة بعد {0} ث', ePaused: 'متوقف مؤقتاً عند {0} من {1} ميغابايت. تابع متى شئت.',
    eCheck: 'جارٍ التحقق من التنزيل…', eReady: 'البحث في الصور بالكلمات جاهز.',
    eAsk: 'إزالة البحث في الصور بالكلمات من هذا الجهاز؟ يتوقف البحث بالكلمات حتى يُنزَّل من جديد.',
    errSpace: 'لا توجد مساحة كافية: يحتاج {0} ميغابايت وفي هذا الجهاز {1} ميغابايت.',
    errNet: 'تعذر الوصول إلى خادم التنزيل. تحقق من الاتصال ثم أعد المحاولة.',
    errCheck: 'لم تجتز الملفات المنزّلة التحقق، فلم يُثبَّت شيء. أعد المحاولة لاحقاً.',
    perSec: '{0} ميغابايت/ث', sec: '{0} ث', min: '{0} د', hour: '{0} س {1} د',
  },
};
const SITES = ['google', 'bing', 'yahoo', 'duckduckgo', 'openverse', 'commons'];
const SITE = { google: 'Google', bing: 'Bing', yahoo: 'Yahoo', duckduckgo: 'DuckDuckGo', openverse: 'Openverse', commons: 'Wikimedia Commons' };

const $ = id => document.getElementById(id);
const el = (tag, cls, text) => { const e = document.createElement(tag); if (cls) e.className = cls; if (text != null) e.textContent = text; return e; };
const boot = window.KB_SETTINGS || {};
const S = {
  view: 'home', lang: boot.lang === 'ar' ? 'ar' : 'en', scheme: boot.scheme || 'auto', tile: +boot.tile || 180,
  kind: 'all', folder: '', size: boot.size || '', off: new Set(boot.off || []), showSens: false,
  eng: { state: 'none', ready: false, have: 0, total: 153e6, speed: 0 }, asking: false, retryAt: 0, acts: '',
  lib: {}, libN: 0, pcQ: '', pc: [], pcSeq: 0, folders: [], featured: null, marks: [], recent: [], pop: null,
};
let W = { gen: 0, q: '', busy: false, pages: [], flags: new Map(), sized: new Set(), more: false, explicit: false };
const F = { src: 'pc', q: '', pc: null, google: null, limit: 200, key: '', note: {} };
const pcTiles = new Map(), featTiles = new Map(), markTiles = new Map();
let webTiles = new Map();

function t(k, ...a) { return (T[S.lang][k] ?? T.en[k] ?? k).replace(/\{(\d)\}/g, (_, i) => a[i]); }
const mb = b => Math.round((b || 0) / 1e6);

// Messages to and from MainForm.
const wv = window.chrome.webview;
let rid = 0;
const waiting = new Map(), on = {};
function call(op, args) {
  const id = ++rid;
  return new Promise((ok, no) => { waiting.set(id, [ok, no]); wv.postMessage(Object.assign({ op, rid: id }, args)); });
}
const tell = (op, args) => wv.postMessage(Object.assign({ op }, args));
wv.addEventListener('message', e => {
  const m = e.data;
  if (!m || typeof m !== 'object') return;
  if (m.ev === 're') {
    const w = waiting.get(m.rid);
    if (w) { waiting.delete(m.rid); m.ok ? w[0](m.data) : w[1](new Error(m.error || '?')); }
  } else if (on[m.ev]) on[m.ev](m);
});
const oops = e => toast(t('failed', e.message));

function toast(text) {
  const b = $('toast');
  b.textContent = text; b.hidden = false;
  clearTimeout(toast.t); toast.t = setTimeout(() => { b.hidden = true; }, 4500);
}

// One list of elements into a box, moving only what is out of place.
function sync(box, els) {
  let ref = box.firstChild;
  for (const e of els) { if (e === ref) ref = ref.nextSibling; else box.insertBefore(e, ref); }
  while (ref) { const n = ref.nextSibling; ref.remove(); ref = n; }
}

// ---- Tiles
function baseTile(name, thumb, kind) {
  const e = el('div', 'tile'), img = el('img');
  img.loading = 'lazy'; img.alt = ''; img.referrerPolicy = 'no-referrer';
  img.onerror = () => e.classList.add('noimg');
  img.onload = () => e.classList.remove('noimg');
  img.src = thumb;
  e.append(img);
  if (kind === 'video') e.append(el('span', 'play', '▶'));
  e.dataset.name = name; e.title = name;
  return e;
}

function pcTile(it) {
  let e = pcTiles.get(it.id);
  if (!e) { e = baseTile(it.name, it.thumb, it.kind); pcTiles.set(it.id, e); }
  // A thumbnail still being made is asked again after the library moves on.
  if (e.classList.contains('noimg') && e.tried !== S.libN) { e.tried = S.libN; e.firstChild.src = it.thumb + '?r=' + S.libN; }
  e.item = it;
  return e;
}

const sizer = new IntersectionObserver(list => {
  for (const x of list) {
    if (!x.isIntersecting) continue;
    sizer.unobserve(x.target);
    const h = x.target.hit, gen = W.gen;
    if (!h || W.sized.has(h.id)) continue;
    W.sized.add(h.id);
    call('bytes', { full: h.full, page: h.page }).then(n => {
      if (gen === W.gen && n > 0) x.target.querySelector('.sz').textContent = n >= 1e6 ? (n / 1e6).toFixed(1) + ' MB' : Math.max(1, Math.round(n / 1e3)) + ' KB';
    }, () => {});
  }
}, { root: $('content'), rootMargin: '200px' });

function hitTile(h, map, veils) {
  let e = map.get(h.id);
  if (!e) {
    e = baseTile(h.title || h.id, h.thumb, h.kind);
    if (h.kind === 'video') { if (h.dur) e.append(el('span', 'dur', h.dur)); } else e.append(el('span', 'sz'));
    const acts = el('span', 'acts');
    for (const [act, sign] of [['save', '⤓'], ['mark', '☆']]) { const b = el('button', '', sign); b.dataset.act = act; acts.append(b); }
    e.append(acts, el('span', 'site', SITE[h.engine || h.source] || h.source), el('div', 'veil'));
    e.hit = h;
    map.set(h.id, e);
    if (map === webTiles && h.kind !== 'video') sizer.observe(e);
  }
  const marked = S.marks.some(m => m.key === h.id);
  const mark = e.querySelector('[data-act=mark]');
  mark.classList.toggle('on', marked); mark.textContent = marked ? '★' : '☆'; mark.title = t('bookmark');
  e.querySelector('[data-act=save]').title = t('save');
  e.classList.toggle('veiled', veils && h.engine === 'commons' && !S.eng.ready);
  e.classList.toggle('sens', veils && W.flags.get(h.id) === 'sensitive');
  e.querySelector('.veil').textContent = t('veil');
  return e;
}

// ---- Views
function render() {
  document.body.dataset.view = S.view;
  document.querySelectorAll('#tabs button[data-view]').forEach(b => b.classList.toggle('on', b.dataset.view === S.view));
  $('kind').querySelectorAll('button').forEach(b => b.classList.toggle('on', b.dataset.kind === S.kind));
  $('q').placeholder = t({ home: 'qHome', pc: 'qPc', web: 'qWeb', fonts: 'qFonts' }[S.view]);
  $('home').hidden = S.view !== 'home';
  $('fontsView').hidden = S.view !== 'fonts';
  $('engNote').hidden = !(S.view === 'pc' && S.pcQ && !S.eng.ready);
  $('engNote').textContent = t('engNote');
  let status = '', empty = '';
  if (S.view === 'pc') {
    sync($('grid'), S.pc.map(pcTile));
    const l = S.lib;
    status = l.prepTotal > 0 ? t('stPrep', l.prepDone, l.prepTotal)
      : l.scanning ? t('stScan', l.count)
      : l.total > 0 && l.done < l.total ? t('stThumbs', l.done, l.total)
      : S.pcQ ? t('stFound', S.pc.length, S.pcQ) : t('stCount', S.folder ? S.pc.length : l.count || 0);
    empty = S.pc.length ? '' : S.pcQ ? t('nothing') : l.scanning ? '' : t('noPc');
  } else if (S.view === 'web') {
    const shown = webShown();
    sync($('grid'), shown.map(h => hitTile(h, webTiles, true)));
    status = W.busy ? t('wBusy', shown.length) : W.q && !W.explicit ? t('wDone', shown.length, W.q) : '';
    empty = W.explicit ? t('explicit') : W.q && !W.busy && !shown.length ? t('nothing') : '';
    const sens = [...W.flags.values()].filter(f => f === 'sensitive').length;
    $('sensBtn').hidden = !shown.length;
    $('sensBtn').classList.toggle('on', S.showSens);
    $('sensBtn').title = t('sensTitle', sens);
    $('grid').classList.toggle('showsens', S.showSens);
  } else {
    sync($('grid'), []);
    if (S.view === 'home') renderHome(); else renderFonts();
  }
  if (S.view !== 'web') $('sensBtn').hidden = true;
  $('status').textContent = status;
  $('empty').textContent = empty;
}

function renderHome() {
  if (!S.featured) {
    S.featured = [];
    call('featured').then(l => { S.featured = l || []; render(); }, oops);
  }
  sync($('feat'), S.featured.map(h => hitTile(h, featTiles, false)));
  sync($('marks'), S.marks.map(h => hitTile(h, markTiles, false)));
  $('noMarks').hidden = S.marks.length > 0;
  const r = $('recent');
  r.textContent = '';
  if (!S.recent.length) r.append(el('p', 'mute', t('noRecent')));
  for (const q of S.recent) { const b = el('button', '', q); b.onclick = () => { go('web'); search(q); }; r.append(b); }
}

function renderFonts() {
  const [pcB, gB] = document.querySelectorAll('.fsrc button');
  pcB.textContent = t('fontsPc', F.pc ? F.pc.length : '…'); pcB.classList.toggle('on', F.src === 'pc');
  gB.textContent = t('fontsGoogle', F.google ? F.google.length : '…'); gB.classList.toggle('on', F.src === 'google');
  const all = F.src === 'pc' ? F.pc : F.google;
  const q = F.q.toLowerCase(), list = (all || []).filter(f => !q || f.family.toLowerCase().includes(q));
  const key = [F.src, F.q, F.limit, S.lang, list.length, JSON.stringify(F.note)].join('|');
  if (key === F.key) return;
  F.key = key;
  const box = $('fontList');
  box.textContent = '';
  if (!all) { box.append(el('p', 'mute', t('loading'))); return; }
  if (!list.length) box.append(el('p', 'mute', t('nothing')));
  for (const f of list.slice(0, F.limit)) {
    const row = el('div', 'font'), name = el('span', 'fname', f.family);
    if (f.source === 'pc') name.style.fontFamily = `"${f.family}"`;
    row.append(name);
    if (f.source === 'google') {
      row.append(el('small', '', [f.category, f.designer, f.arabic ? t('arabic') : ''].filter(Boolean).join(' · ')));
      const b = el('button', '', F.note[f.family] || t('install'));
      b.disabled = !!F.note[f.family];
      b.onclick = () => install(f);
      row.append(b);
    }
    box.append(row);
  }
}

async function install(f) {
  F.note[f.family] = t('installing'); render();
  try { F.note[f.family] = t('installedN', await call('fontInstall', { family: f.family, styles: f.styles })); F.pc = null; fontsLoad(); }
  catch (e) { delete F.note[f.family]; oops(e); }
  render();
}

async function fontsLoad() {
  try {
    const sorted = l => (l || []).sort((a, b) => a.family.localeCompare(b.family));
    if (!F.pc) { F.pc = sorted(await call('fonts', { src: 'pc' })); render(); }
    if (!F.google) { F.google = sorted(await call('fonts', { src: 'google' })); render(); }
  } catch (e) { oops(e); }
}

// ---- This PC
async function pcLoad() {
  const seq = ++S.pcSeq, q = S.pcQ;
  try {
    const list = await call(q ? 'pcSearch' : 'pcList', { q, kind: S.kind, folder: S.folder });
    if (seq === S.pcSeq) { S.pc = list || []; if (S.view === 'pc') render(); }
  } catch (e) { oops(e); }
}

async function foldersLoad() {
  try { S.folders = await call('folders') || []; } catch (e) { return oops(e); }
  const sel = $('folder');
  sel.textContent = '';
  sel.append(new Option(t('allFolders'), ''));
  for (const r of S.folders) {
    sel.append(new Option(`${r.name || r.path} (${r.count})`, r.path));
    for (const s of r.sub || []) sel.append(new Option(`\u00a0\u00a0${s.name} (${s.count})`, s.path));
  }
  sel.value = S.folder;
}

// ---- Web
function webShown() {
  const out = [], seen = new Set();
  for (const pg of W.pages) {
    if (!pg) continue;
    const lists = SITES.map(s => pg[s] || []), n = Math.max(0, ...lists.map(l => l.length));
    // Every site's first, then every site's second…
    for (let i = 0; i < n; i++)
      for (const l of lists) {
        const h = l[i];
        if (h && !seen.has(h.id)) { seen.add(h.id); if (W.flags.get(h.id) !== 'left') out.push(h); }
      }
  }
  return out;
}

let renderSoon = 0;
const later = () => { if (!renderSoon) renderSoon = setTimeout(() => { renderSoon = 0; render(); }, 60); };

function webSearch(q) {
  W = { gen: W.gen + 1, q, kind: S.kind, size: S.size, busy: false, pages: [], flags: new Map(), sized: new Set(), more: false, explicit: false };
  webTiles = new Map();
  S.showSens = false;
  $('content').scrollTop = 0;
  if (q) webPage(0); else render();
}

async function webPage(p) {
  const w = W;
  w.busy = true; w.pages[p] = w.pages[p] || {};
  render();
  try {
    const r = await call('web', { gen: w.gen, q: w.q, kind: w.kind, page: p, size: w.size, off: [...S.off] });
    if (r && r.explicit) w.explicit = true;
    if (r && r.recent) S.recent = r.recent;
  } catch (e) { if (w === W) oops(e); }
  w.busy = false;
  w.more = !w.explicit && p < 9 && Object.values(w.pages[p]).some(l => l.length);
  if (w === W) render();
}

on.hits = m => {
  if (m.gen !== W.gen) return;
  const pg = W.pages[m.page] = W.pages[m.page] || {};
  (pg[m.engine] = pg[m.engine] || []).push(...m.hits.map(h => Object.assign(h, { engine: m.engine })));
  later();
};
on.seen = m => { if (m.gen === W.gen) { W.flags.set(m.id, m.flag); later(); } };

// ---- Pop-ups under the tool buttons (one at a time)
function closePop() { if (S.pop) { S.pop.remove(); S.pop = null; } }
function pop(anchor, build) {
  const was = S.pop && S.pop.anchor === anchor;
  closePop();
  if (was) return;
  const p = el('div', 'fb-pop');
  p.anchor = anchor;
  build(p);
  document.body.append(p);
  const r = anchor.getBoundingClientRect();
  p.style.top = r.bottom + 4 + 'px';
  if (S.lang === 'ar') p.style.right = innerWidth - r.right + 'px'; else p.style.left = r.left + 'px';
  S.pop = p;
}
function rerun() { if (S.view === 'web' && W.q) webSearch(W.q); else if (S.view === 'pc') pcLoad(); }

$('foundBy').onclick = () => pop($('foundBy'), p => {
  const head = el('div', 'fb-head'), span = el('span'), none = el('button', '', t('none')), all = el('button', '', t('all'));
  // No site at all is a search of this PC.
  none.onclick = () => { const q = W.q; closePop(); go('pc'); if (q) search(q); };
  all.onclick = () => { S.off.clear(); tell('set', { key: 'off', value: [] }); closePop(); rerun(); };
  span.append(none, all);
  head.append(el('b', '', t('foundBy')), span);
  p.append(head);
  for (const s of SITES) {
    const l = el('label'), c = el('input');
    c.type = 'checkbox'; c.checked = !S.off.has(s);
    c.onchange = () => { if (c.checked) S.off.delete(s); else S.off.add(s); tell('set', { key: 'off', value: [...S.off] }); rerun(); };
    l.append(c, SITE[s]);
    p.append(l);
  }
});

$('sizeBtn').onclick = () => pop($('sizeBtn'), p => {
  [['', 'sAny'], ['large', 'sLarge'], ['largest', 'sLargest']].forEach(([v, k]) => {
    const l = el('label'), r = el('input');
    r.type = 'radio'; r.name = 'size'; r.checked = S.size === v;
    r.onclick = () => { S.size = v; tell('set', { key: 'size', value: v }); closePop(); rerun(); };
    l.append(r, t(k));
    p.append(l);
  });
});

document.addEventListener('click', e => {
  if (S.pop && !S.pop.contains(e.target) && !S.pop.anchor.contains(e.target)) closePop();
});

// ---- Viewer
function openTile(tile) {
  const h = tile.hit, it = tile.item, st = $('vStage'), info = $('vInfo');
  let m;
  st.textContent = ''; info.textContent = '';
  if (h && h.embed) {
    m = el('iframe'); m.allow = 'autoplay; fullscreen; encrypted-media'; m.allowFullscreen = true; m.src = h.embed;
  } else if ((h || it).kind === 'video') {
    m = el('video'); m.controls = true; m.autoplay = true; m.src = h ? (h.video || h.full) : it.url;
  } else {
    m = el('img'); m.src = h ? (h.full || h.thumb) : it.url;
    if (h) m.onerror = () => { if (m.src !== h.thumb) m.src = h.thumb; };
  }
  st.append(m);
  info.append(el('b', '', h ? h.title : it.name));
  if (h) {
    if (h.creator) info.append(el('span', '', t('by', h.creator)));
    if (h.license) info.append(el('span', '', h.license));
    for (const act of ['save', 'mark']) { const b = el('button', '', t(act === 'save' ? 'save' : 'bookmark')); b.onclick = () => doAct(act, tile); info.append(b); }
  } else {
    info.append(el('span', 'mute', it.path));
    const b = el('button', '', t('forget'));
    b.onclick = () => { doAct('forget', tile); closeViewer(); };
    info.append(b);
  }
  $('viewer').hidden = false;
}
function closeViewer() { $('viewer').hidden = true; $('vStage').textContent = ''; }
$('vClose').onclick = closeViewer;

async function doAct(act, tile) {
  const h = tile.hit;
  try {
    if (act === 'save') toast(t('saved', await call('save', { hit: h })));
    else if (act === 'mark') {
      const on = !S.marks.some(m => m.key === h.id);
      S.marks = await call('bookmark', { item: Object.assign({}, h, { key: h.id }), on }) || [];
      render();
    } else if (act === 'forget') {
      await call('forget', { id: tile.item.id });
      S.pc = S.pc.filter(i => i !== tile.item);
      toast(t('forgotten'));
      render();
    }
  } catch (e) { oops(e); }
}

for (const ev of ['click', 'dblclick'])
  $('content').addEventListener(ev, e => {
    const tile = e.target.closest('.tile');
    if (!tile) return;
    // A held-back picture leads to the engine that would let it be seen.
    if (tile.classList.contains('veiled')) { if (ev === 'click') engineOpen(); return; }
    const act = e.target.closest('[data-act]');
    if (act) { if (ev === 'click') doAct(act.dataset.act, tile); return; }
    openTile(tile);
  });

// ---- The engine's window
function engRender() {
  const s = S.eng, st = S.asking ? 'ask' : s.state;
  $('engDot').hidden = !!s.ready;
  $('engTag').textContent = t(s.ready ? 'installed' : 'notInstalled');
  $('engAbout').textContent = t('engAbout', mb(s.total));
  const speed = s.speed > 0 ? t('perSec', (s.speed / 1e6).toFixed(1)) : '';
  const left = sec => sec < 60 ? t('sec', Math.ceil(sec)) : sec < 3600 ? t('min', Math.ceil(sec / 60)) : t('hour', Math.floor(sec / 3600), Math.round(sec % 3600 / 60));
  const line = {
    ask: () => t('eAsk'),
    starting: () => t('eStarting'),
    downloading: () => speed ? t('eDown', mb(s.have), mb(s.total), speed, left((s.total - s.have) / s.speed)) : t('eDownSlow', mb(s.have), mb(s.total)),
    retrying: () => t('eRetry', Math.max(0, Math.ceil((S.retryAt - Date.now()) / 1000))),
    paused: () => t('ePaused', mb(s.have), mb(s.total)),
    checking: () => t('eCheck'),
    ready: () => t('eReady'),
    error: () => t({ space: 'errSpace', check: 'errCheck' }[s.reason] || 'errNet', mb(s.need), mb(s.free)),
  }[st];
  $('engLine').textContent = line ? line() : t('eNone');
  const bar = $('engBar');
  bar.hidden = !['downloading', 'retrying', 'paused', 'checking', 'starting'].includes(s.state);
  bar.firstChild.style.width = (100 * (s.have || 0) / (s.total || 1)).toFixed(1) + '%';
  const acts = {
    none: [['primary', 'download', 'start']], error: [['primary', 'retry', 'start'], ['quiet-danger', 'remove', 'ask']],
    paused: [['primary', 'cont', 'start'], ['quiet-danger', 'remove', 'ask']], ready: [['quiet-danger', 'remove', 'ask']],
    ask: [['primary', 'remove', 'remove'], ['', 'keep', 'keep']],
  }[st] || [['', 'pause', 'pause']];
  // The buttons are made again only when they change, so a click never lands on a button being replaced.
  const key = st + S.lang;
  if (key === S.acts) return;
  S.acts = key;
  const box = document.querySelector('#engCard .eng-acts');
  box.textContent = '';
  for (const [cls, label, what] of acts) {
    const b = el('button', cls, t(label));
    b.onclick = () => engDo(what);
    box.append(b);
  }
}

async function engDo(what) {
  if (what === 'ask' || what === 'keep') { S.asking = what === 'ask'; engRender(); return; }
  S.asking = false;
  try { S.eng = await call({ start: 'engStart', pause: 'engPause', remove: 'engRemove' }[what]); }
  catch (e) { oops(e); }
  engRender();
}

on.engine = m => {
  const was = S.eng.ready, s = m.s;
  if (s.state === 'retrying' && S.eng.state !== 'retrying') S.retryAt = Date.now() + s.wait * 1000;
  S.eng = s;
  engRender();
  if (was !== s.ready) { render(); if (S.view === 'pc' && S.pcQ) pcLoad(); }
};
setInterval(() => { if (S.eng.state === 'retrying') engRender(); }, 500);

function engineOpen() { closePop(); S.asking = false; $('engines').hidden = false; engRender(); }
function engineClose() { $('engines').hidden = true; S.asking = false; engRender(); }
$('engBtn').onclick = engineOpen;
$('engClose').onclick = engineClose;
$('engNote').onclick = engineOpen;
$('engines').onclick = e => { if (e.target === $('engines')) engineClose(); };

// ---- The library's progress
on.lib = m => {
  const old = S.lib;
  S.lib = m; S.libN++;
  if (m.count !== old.count || m.scanning !== old.scanning) foldersLoad();
  if (S.view !== 'pc') return;
  // The list is asked again at most once a second while the scan and thumbnails move.
  if (!S.pcQ && (m.count !== old.count || m.done !== old.done || m.scanning !== old.scanning)) {
    if (!S.pcT) S.pcT = setTimeout(() => { S.pcT = 0; pcLoad(); }, 1000);
  }
  later();
};

// ---- The rest of the controls
function go(v) {
  closePop();
  S.view = v;
  if (v === 'pc') { S.pcQ = ''; pcLoad(); }
  if (v === 'fonts') fontsLoad();
  $('q').value = v === 'web' ? W.q : v === 'fonts' ? F.q : '';
  $('content').scrollTop = 0;
  render();
}

function search(q) {
  q = String(q || '').trim();
  closePop();
  if (S.view === 'home') go('web');
  $('q').value = q;
  if (S.view === 'pc') { S.pcQ = q; pcLoad(); render(); }
  else if (S.view === 'web') webSearch(q);
  else { F.q = q; F.limit = 200; render(); }
}

function setLang(l) {
  S.lang = l === 'ar' ? 'ar' : 'en';
  tell('set', { key: 'lang', value: S.lang });
  applyLang();
}

function applyLang() {
  document.documentElement.lang = S.lang;
  document.documentElement.dir = S.lang === 'ar' ? 'rtl' : 'ltr';
  document.querySelectorAll('[data-t]').forEach(e => { e.textContent = t(e.dataset.t); });
  document.querySelectorAll('[data-tt]').forEach(e => { e.title = t(e.dataset.tt); });
  $('langBtn').textContent = t('langBtn');
  schemeShow();
  closePop();
  if (S.folders.length) foldersLoad();
  render(); engRender();
}

function schemeShow() { $('schemeBtn').title = t('scheme', t({ light: 'schLight', dark: 'schDark' }[S.scheme] || 'schAuto')); }
on.scheme = m => { S.scheme = m.v; schemeShow(); };

function setTile(px, keep) {
  S.tile = Math.max(96, Math.min(400, Math.round(px)));
  document.documentElement.style.setProperty('--tile', S.tile + 'px');
  if (!keep) { clearTimeout(setTile.t); setTile.t = setTimeout(() => tell('set', { key: 'tile', value: S.tile }), 500); }
}
// Ctrl and the wheel (a touchpad pinch arrives the same way) make the tiles bigger or smaller.
document.addEventListener('wheel', e => {
  if (!e.ctrlKey) return;
  e.preventDefault();
  setTile(S.tile + (e.deltaY < 0 ? 24 : -24));
}, { passive: false });

document.querySelectorAll('#tabs button[data-view]').forEach(b => { b.onclick = () => go(b.dataset.view); });
$('qForm').onsubmit = e => { e.preventDefault(); search($('q').value); };
$('kind').querySelectorAll('button').forEach(b => { b.onclick = () => { S.kind = b.dataset.kind; render(); rerun(); }; });
$('folder').onchange = () => { S.folder = $('folder').value; pcLoad(); };
$('addFolder').onclick = () => call('addFolder').then(p => { if (p) toast(t('added', p)); }, oops);
$('sensBtn').onclick = () => { S.showSens = !S.showSens; render(); };
$('langBtn').onclick = () => setLang(S.lang === 'ar' ? 'en' : 'ar');
$('schemeBtn').onclick = () => {
  S.scheme = { auto: 'light', light: 'dark', dark: 'auto' }[S.scheme] || 'auto';
  tell('scheme', { v: S.scheme });
  schemeShow();
};
document.querySelectorAll('.fsrc button').forEach(b => { b.onclick = () => { F.src = b.dataset.src; F.limit = 200; render(); }; });
document.addEventListener('keydown', e => {
  if (e.key !== 'Escape') return;
  if (!$('viewer').hidden) closeViewer(); else if (!$('engines').hidden) engineClose(); else closePop();
});

let lastActivity = 0;
$('content').addEventListener('scroll', () => {
  const c = $('content'), now = Date.now();
  // The background pass over this PC's pictures waits while the user scrolls.
  if (now - lastActivity > 300) { lastActivity = now; tell('activity'); }
  const low = c.scrollTop + c.clientHeight > c.scrollHeight - 600;
  if (low && S.view === 'web' && W.q && !W.busy && W.more) webPage(W.pages.length);
  if (low && S.view === 'fonts') { F.limit += 200; render(); }
}, { passive: true });

window.KB = {
  go, search, setLang, engineOpen, engineClose,
  tile: () => S.tile,
  state: () => {
    const shown = webShown(), by = {};
    for (const h of shown) by[h.engine] = (by[h.engine] || 0) + 1;
    const flags = [...W.flags.values()];
    return {
      view: S.view, q: W.q, n: shown.length, busy: W.busy, by, explicit: W.explicit,
      leftOut: flags.filter(f => f === 'left').length, sensitive: flags.filter(f => f === 'sensitive').length,
      sized: W.sized.size, videos: shown.filter(h => h.kind === 'video').length,
    };
  },
};

(async () => {
  setTile(S.tile, true);
  applyLang();
  try {
    const r = await call('init');
    S.eng = r.engine; S.marks = r.bookmarks || []; S.recent = r.recent || [];
    // A progress message that came before this answer stands: the answer's copy can be older.
    if (!S.libN) S.lib = r.lib;
    S.scheme = (r.settings && r.settings.scheme) || S.scheme;
    schemeShow();
    foldersLoad();
    render(); engRender();
  } catch (e) { oops(e); }
})();
