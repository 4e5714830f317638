// The viewer's page: the list of runs, and one run with its deaths, vitals, layer maps, events
// and notes. A file or picture the run does not have leaves its part out.
'use strict';

const $ = id => document.getElementById(id);
const el = (tag, props, ...children) => {
  const e = Object.assign(document.createElement(tag), props || {});
  e.append(...children.filter(c => c != null));
  return e;
};
const json = url => fetch(url).then(r => r.ok ? r.json() : null).catch(() => null);
const runUrl = id => 'api/runs/' + encodeURIComponent(id);
const two = n => String(n).padStart(2, '0');
const time = s => {
  s = Math.max(0, Math.floor(s || 0));
  return `${Math.floor(s / 3600)}:${two(Math.floor(s / 60) % 60)}:${two(s % 60)}`;
};
const character = c => c ? `${c.model || ''} #${c.specimenId}` : '';
const status = r => r.status + (r.statusDetail ? ': ' + r.statusDetail : '');
const list = items => el('ul', {}, ...items.map(i => el('li', {}, String(i))));

let poll = null;
const maps = new Map();   // "runId/ordinal" -> promise of the gunzipped map bytes

async function showList() {
  $('list').hidden = false;
  $('run').hidden = true;
  const runs = await json('api/runs') || [];
  $('runs').replaceChildren(...runs.map(r => el('tr', { className: 'run', onclick: () => location.hash = r.runId },
    el('td', {}, r.runId),
    el('td', {}, status(r), r.live ? el('span', { className: 'live' }, ' ● live') : null),
    el('td', {}, character(r.character)),
    el('td', {}, time(r.runTime)),
    el('td', {}, String(r.deepestLayer || '')),
    el('td', {}, String((r.deaths || []).length)))));
}

async function showRun(id) {
  const run = await json(runUrl(id));
  if (!run) { location.hash = ''; return; }
  $('list').hidden = true;
  $('run').hidden = false;
  const c = run.character || {};
  $('summary').replaceChildren(
    el('img', { className: 'species', src: `api/species/${c.type || 0}.png`, onerror() { this.remove(); } }),
    el('h1', {}, run.runId),
    el('p', {}, `${status(run)} · ${character(c)} · run time ${time(run.runTime)} · deepest layer ${run.deepestLayer} · ` +
      `${Math.round(run.maxDepthMeters || 0)} m deep${run.live ? ' · live' : ''}`),
    el('p', {}, el('a', { href: runUrl(id) + '/export', download: '' }, 'Export this run')));
  const layout = run.deathReports.length ? await json('api/medical/layout.json') : null;
  $('deaths').replaceChildren(...run.deathReports.map(d => death(d, layout)));
  $('notes').value = run.annotations.notes || '';
  $('notes-state').textContent = '';
  $('save-notes').onclick = () => saveNotes(id);
  await follow(run);
}

function death(d, layout) {
  const cause = d.cause || {};
  const box = el('div', { className: 'death' },
    layout ? woundPanel(layout, d.limbs || []) : null,
    el('h2', {}, `Death ${d.deathIndex}: ${cause.primary}`),
    el('p', {}, `${cause.mechanism || ''} (confidence: ${cause.confidence || 'unknown'})`),
    el('p', {}, cause.summary || ''));
  if (d.contributing && d.contributing.length) box.append(el('h3', {}, 'Contributing'), list(d.contributing));
  if (d.receipt) box.append(el('h3', {}, 'Receipt'), list(d.receipt.filter(l => l)));
  const v = d.finalVitals || {};
  box.append(el('h3', {}, 'Final vitals'), el('p', {}, Object.keys(v).map(k => `${k} ${v[k] ?? '–'}`).join(' · ')));
  return box;
}

// The game's wound panel: each picture is placed by its origin o and its edges x and y in the
// panel's units (y up), and each limb's fill takes the bleed colour of that limb's health.
function woundPanel(layout, limbs) {
  const parts = [];
  (layout.limbs || []).forEach((l, i) => {
    const state = limbs.find(s => s.i === i);
    if (!l || (state && /Dismembered/.test(state.flags))) return;
    if (l.outer) parts.push({ p: l.outer });
    if (l.fill) parts.push({ p: l.fill, color: fillColor(layout.bleedGradient, state) });
  });
  if (!parts.length) return null;
  const xs = [], ys = [];
  for (const { p } of parts) {
    for (const [a, b] of [[0, 0], [1, 0], [0, 1], [1, 1]]) {
      xs.push(p.o[0] + a * p.x[0] + b * p.y[0]);
      ys.push(p.o[1] + a * p.x[1] + b * p.y[1]);
    }
  }
  const minX = Math.min(...xs), maxY = Math.max(...ys);
  const canvas = el('canvas', { className: 'panel',
    width: Math.max(1, Math.ceil(Math.max(...xs) - minX)), height: Math.max(1, Math.ceil(maxY - Math.min(...ys))) });
  const ctx = canvas.getContext('2d');
  // Drawn in order once all are loaded, so a fill lands on its outline.
  Promise.all(parts.map(({ p }) => new Promise(done => {
    const img = new Image();
    img.onload = () => done(img);
    img.onerror = () => done(null);
    img.src = 'api/medical/' + p.file;
  }))).then(images => images.forEach((img, n) => {
    if (!img) return;
    const { p, color } = parts[n], w = img.width, h = img.height;
    ctx.setTransform(p.x[0] / w, -p.x[1] / w, -p.y[0] / h, p.y[1] / h, p.o[0] + p.y[0] - minX, maxY - p.o[1] - p.y[1]);
    ctx.drawImage(color ? tint(img, color) : img, 0, 0);
  }));
  return canvas;
}

function fillColor(gradient, state) {
  if (!gradient || !gradient.length || !state) return null;
  const health = Math.min(100, Math.max(0, ((state.skin ?? 100) + (state.muscle ?? 100)) / 2));
  return gradient[Math.round(health / 100 * (gradient.length - 1))];
}

function tint(img, color) {
  const c = el('canvas', { width: img.width, height: img.height }), ctx = c.getContext('2d');
  ctx.drawImage(img, 0, 0);
  ctx.globalCompositeOperation = 'source-in';
  ctx.fillStyle = color;
  ctx.fillRect(0, 0, c.width, c.height);
  return c;
}

// Reads every session file from where the last read ended; while the run is live it asks again.
async function follow(run) {
  const state = { meta: null, samples: [], points: [] };
  const offsets = run.sessions.map(() => 0);
  $('events').replaceChildren();
  const step = async () => {
    for (let n = 1; n <= offsets.length; n++) {
      const r = await fetch(`${runUrl(run.runId)}/sessions/${n}?offset=${offsets[n - 1]}`).catch(() => null);
      if (!r || !r.ok) continue;
      offsets[n - 1] = Number(r.headers.get('X-Next-Offset')) || offsets[n - 1];
      for (const line of (await r.text()).split('\n')) {
        let rec;
        try { rec = JSON.parse(line); } catch { continue; }
        if (rec.k === 'meta') state.meta = rec;
        else if (rec.k === 's') state.samples.push(rec);
        else if (rec.k === 'p') state.points.push(rec);
        else if (rec.k === 'e') $('events').append(el('tr', { className: 'c-' + rec.c },
          el('td', {}, time(rec.t)), el('td', {}, 'Session ' + n), el('td', {}, rec.c), el('td', {}, rec.msg)));
      }
    }
    drawVitals(state);
    await drawMaps(run, state.points);
    if (run.live && decodeURIComponent(location.hash.slice(1)) === run.runId) poll = setTimeout(step, 3000);
  };
  await step();
}

function drawVitals({ meta, samples }) {
  const keys = meta ? meta.vitals || [] : [];
  $('vitals').replaceChildren(...keys.map((key, k) => {
    const pts = samples.map(s => [s.t, s.v[k]]).filter(p => p[1] != null);
    const canvas = el('canvas', { width: 300, height: 60 });
    if (pts.length) {
      const vals = pts.map(p => p[1]), lo = Math.min(...vals), hi = Math.max(...vals);
      const t0 = pts[0][0], span = (pts[pts.length - 1][0] - t0) || 1;
      const ctx = canvas.getContext('2d');
      ctx.strokeStyle = '#8cf';
      ctx.beginPath();
      pts.forEach(([t, v], i) => ctx[i ? 'lineTo' : 'moveTo']((t - t0) / span * 299, 59 - (v - lo) / ((hi - lo) || 1) * 58));
      ctx.stroke();
    }
    return el('div', { className: 'vital' }, el('div', {}, `${key}: ${pts.length ? pts[pts.length - 1][1] : '–'}`), canvas);
  }));
}

// Each layer's map: blocks, then liquids when the file has them, row by row from (0,0) at the
// bottom left, with the path walked on that layer.
async function drawMaps(run, points) {
  const boxes = [];
  for (const layer of run.layers || []) {
    const m = layer.map, key = run.runId + '/' + layer.ordinal;
    if (!m) continue;
    if (!maps.has(key)) maps.set(key, loadMap(run.runId, layer.ordinal));
    const data = await maps.get(key);
    if (!data) { maps.delete(key); continue; }
    const w = m.width, h = m.height;
    const canvas = el('canvas', { width: w, height: h }), ctx = canvas.getContext('2d');
    const image = ctx.createImageData(w, h);
    for (let y = 0; y < h; y++) {
      for (let x = 0; x < w; x++) {
        const liquid = m.liquids ? data[w * h + y * w + x] : 0;
        image.data.set(liquid ? [40, 90, 200, 255] : data[y * w + x] ? [110, 105, 100, 255] : [20, 20, 24, 255],
          ((h - 1 - y) * w + x) * 4);
      }
    }
    ctx.putImageData(image, 0, 0);
    ctx.strokeStyle = '#ff3b30';
    ctx.lineWidth = Math.max(1, w / 300);
    ctx.beginPath();
    points.filter(p => p.l === layer.ordinal).forEach((p, i) => ctx[i ? 'lineTo' : 'moveTo'](p.x, h - p.y));
    ctx.stroke();
    boxes.push(el('div', { className: 'map' },
      el('div', {}, `Layer ${layer.layer}${layer.title ? ': ' + layer.title : ''}${layer.modifier ? ' [' + layer.modifier + ']' : ''}`),
      canvas));
  }
  $('maps').replaceChildren(...boxes);
}

async function loadMap(id, ordinal) {
  try {
    const r = await fetch(`${runUrl(id)}/maps/${ordinal}`);
    if (!r.ok) return null;
    return new Uint8Array(await new Response(r.body.pipeThrough(new DecompressionStream('gzip'))).arrayBuffer());
  } catch {
    return null;
  }
}

async function saveNotes(id) {
  const r = await fetch(runUrl(id) + '/annotations', {
    method: 'PUT', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify({ notes: $('notes').value }),
  }).catch(() => null);
  $('notes-state').textContent = r && r.ok ? 'Saved.' : 'Could not save the notes.';
}

function route() {
  clearTimeout(poll);
  const id = decodeURIComponent(location.hash.slice(1));
  if (id) showRun(id); else showList();
}

window.addEventListener('hashchange', route);
route();
