// Stand-in for the page part of VALNOVIK.Licensing, the maker's licence library: the trial badge
// (#khbl-chip in the top bar) and the licence window (.khbl-card), shown with KHBLicence.show()/hide().
// Its messages ({op:'licence', rid, body}) go through MainForm to Licence.Handle, which stands in for the
// licence server: activation is always refused, and nothing here lets the trial be passed.
(() => {
  const L = {
    en: { trial: 'Free trial', licensed: 'Licensed', title: 'Your ZaldaLin licence', state: 'This copy is a free trial.',
          key: 'Licence key', activate: 'Activate', close: 'Close', asking: 'Checking the key…' },
    ar: { trial: 'نسخة تجريبية مجانية', licensed: 'مرخّص', title: 'ترخيص ZaldaLin', state: 'هذه النسخة تجريبية مجانية.',
          key: 'مفتاح الترخيص', activate: 'تفعيل', close: 'إغلاق', asking: 'جارٍ التحقق من المفتاح…' },
  };
  const tx = k => (L[document.documentElement.lang] || L.en)[k];
  const wv = window.chrome.webview;
  const waiting = new Map();
  let n = 0, state = '', chip = null, back = null, note = '';

  // Its own answers carry rids of its own ('khbl-…'), so the page's calls and these never mix.
  const ask = body => new Promise(ok => {
    const rid = 'khbl-' + ++n;
    waiting.set(rid, ok);
    wv.postMessage({ op: 'licence', rid, body });
  });
  wv.addEventListener('message', e => {
    const m = e.data;
    if (!m || m.ev !== 're' || !waiting.has(m.rid)) return;
    waiting.get(m.rid)(m.ok ? (m.data || {}) : { error: m.error });
    waiting.delete(m.rid);
  });

  const css = document.createElement('style');
  css.textContent = `
    #khbl-chip { font-size: 12px; padding: 3px 10px; border-radius: 12px; border: 1px solid var(--line, #ccc); background: transparent; cursor: pointer; }
    .khbl-back { position: fixed; inset: 0; z-index: 60; background: rgba(0,0,0,.45); display: grid; place-items: center; }
    .khbl-card { width: min(400px, 92vw); background: var(--card, #fff); color: var(--fg, #111); border-radius: 12px; padding: 20px 22px; box-shadow: 0 10px 40px rgba(0,0,0,.3); }
    .khbl-card h2 { margin: 0 0 8px; font-size: 18px; }
    .khbl-card input { width: 100%; margin: 8px 0; padding: 6px 8px; border: 1px solid var(--line, #ccc); border-radius: 6px; background: transparent; color: inherit; font: inherit; }
    .khbl-card .khbl-note { min-height: 1.4em; color: var(--danger, #b42318); }
    .khbl-card .khbl-acts { display: flex; gap: 8px; justify-content: flex-end; }`;
  document.head.append(css);

  function paint() {
    if (chip) chip.textContent = tx(state === 'active' ? 'licensed' : 'trial');
    if (!back) return;
    const card = back.firstChild;
    card.querySelector('h2').textContent = tx('title');
    card.querySelector('p').textContent = tx('state');
    card.querySelector('input').placeholder = tx('key');
    card.querySelector('.khbl-note').textContent = note;
    const [go, close] = card.querySelectorAll('button');
    go.textContent = tx('activate'); close.textContent = tx('close');
  }

  function show() {
    if (!back) {
      back = document.createElement('div');
      back.className = 'khbl-back';
      back.innerHTML = '<div class="khbl-card" role="dialog"><h2></h2><p></p><input type="text" spellcheck="false"><div class="khbl-note"></div>'
        + '<div class="khbl-acts"><button class="primary"></button><button></button></div></div>';
      const [go, close] = back.querySelectorAll('button');
      go.onclick = async () => {
        note = tx('asking'); paint();
        const r = await ask({ op: 'activate', key: back.querySelector('input').value.trim() });
        note = r.ok ? '' : (r.error || '?');
        if (r.ok) state = 'active';
        paint();
      };
      close.onclick = hide;
      back.onclick = e => { if (e.target === back) hide(); };
      document.body.append(back);
    }
    note = '';
    paint();
  }
  function hide() { if (back) { back.remove(); back = null; } }

  window.KHBLicence = { show, hide };
  // The badge goes in once the licence has said where this copy stands.
  ask({ op: 'status' }).then(r => {
    state = r.state || 'trial';
    chip = document.createElement('button');
    chip.id = 'khbl-chip';
    chip.onclick = show;
    document.querySelector('.bar').append(chip);
    paint();
  });
  new MutationObserver(paint).observe(document.documentElement, { attributes: true, attributeFilter: ['lang'] });
})();
