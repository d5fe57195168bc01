// Kurator's page. Every request goes to the host through window.webkit.messageHandlers.kurator
// (MainForm.AdapterScript) and every push arrives as window.kuratorEvent(name, payload).
'use strict';

const $ = (id) => document.getElementById(id);

const state = {
  songs: new Map(), folder: null, folderName: null, answers: {}, listen: [], trashed: [],
  progress: null, settings: { startAt: 0.3, autoplay: true }, missingFolder: null, saveError: null,
};
const waves = new Map();          // id -> Uint8Array, or null when there is none yet
const heard = new Map();          // id -> seconds heard
const undo = [];                  // {id, prev} for each answer the page changed
let view = 'feed';
let cardId = null;
let player = { id: null, t: 0, d: 0, playing: false };
let lastTime = null;
let waveDrawn = false;

// ---- Talking to the host ----

async function call(cmd, args = {}) {
  let raw;
  try { raw = await window.webkit.messageHandlers.kurator.postMessage({ cmd, ...args }); }
  catch (error) { status(String(error), true); return null; }
  const reply = raw == null ? null : JSON.parse(raw);
  if (reply && reply.ok === false) status(reply.error, true);
  return reply;
}

function status(text, error = false) {
  const line = $('status');
  line.textContent = text || '';
  line.classList.toggle('error', !!error);
}

// ---- State ----

async function loadState() {
  const s = await call('state');
  if (!s || s.ok === false) return;
  state.songs = new Map(s.songs.map((song) => [song.id, song]));
  Object.assign(state, {
    folder: s.folder, folderName: s.folderName, answers: s.answers, listen: s.listen, trashed: s.trashed,
    progress: s.progress, settings: s.settings, missingFolder: s.missingFolder, saveError: s.saveError,
  });
  render();
}

const ordered = () => [...state.songs.values()].sort((a, b) => (a.rel < b.rel ? -1 : a.rel > b.rel ? 1 : 0));
const unanswered = () => ordered().filter((song) => !(song.id in state.answers));
const pile = (v) => ordered().filter((song) => state.answers[song.id] === v);

// ---- Formatting ----

function clock(seconds) {
  if (!(seconds > 0)) return '0:00';
  const s = Math.round(seconds);
  return `${Math.floor(s / 60)}:${String(s % 60).padStart(2, '0')}`;
}

function quality(song) {
  const parts = [];
  if (song.kbps) parts.push(`${song.kbps} kbps`);
  if (song.hz) parts.push(`${(song.hz / 1000).toFixed(1)} kHz`);
  if (song.bits) parts.push(`${song.bits}-bit`);
  if (song.lossless) parts.push('lossless');
  return parts.join(' · ');
}

const songName = (song) => (song.artist ? `${song.artist} – ${song.title}` : song.title);

// ---- Waveforms ----

function decode(base64) {
  const text = atob(base64);
  const bytes = new Uint8Array(text.length);
  for (let i = 0; i < text.length; i++) bytes[i] = text.charCodeAt(i);
  return bytes;
}

async function fetchWave(id) {
  const reply = await call('wave', { id });
  waves.set(id, typeof reply === 'string' ? decode(reply) : null);
  return waves.get(id);
}

async function fetchWaves(ids) {
  for (let i = 0; i < ids.length; i += 60) {
    const reply = await call('waves', { ids: ids.slice(i, i + 60) });
    if (!reply || reply.ok === false) return;
    for (const [id, base64] of Object.entries(reply)) waves.set(id, base64 ? decode(base64) : null);
  }
}

// 400 bars of three bytes each: low, mid, high (FeatureSink.MakeWave).
function drawWave(canvas, id) {
  const bytes = waves.get(id);
  const g = canvas.getContext('2d');
  const { width, height } = canvas;
  g.clearRect(0, 0, width, height);
  const done = player.id === id && player.d > 0 ? player.t / player.d : 0;
  if (!bytes || bytes.length !== 1200) {
    g.fillStyle = '#1a1a1a';
    g.fillRect(0, height / 2 - 1, width, 2);
    return false;
  }
  const bars = 400, step = width / bars, colors = ['#4a4a48', '#8A8A86', '#ECECEA'];
  for (let bar = 0; bar < bars; bar++) {
    const played = (bar + 0.5) / bars <= done;
    for (let band = 0; band < 3; band++) {
      const h = (bytes[bar * 3 + band] / 255) * height;
      g.fillStyle = played && band === 2 ? '#FF3B30' : colors[band];
      g.globalAlpha = band === 0 ? 1 : 0.85;
      g.fillRect(bar * step, (height - h) / 2, Math.max(1, step - 1), h);
    }
  }
  g.globalAlpha = 1;
  if (player.id === id) {
    g.fillStyle = '#FF3B30';
    g.fillRect(done * width - 1, 0, 2, height);
  }
  return true;
}

async function seekOn(canvas, id, event) {
  const song = state.songs.get(id);
  if (!song) return;
  const fraction = Math.min(1, Math.max(0, event.offsetX / canvas.clientWidth));
  if (player.id !== id) {
    const reply = await play(id);
    if (!reply || reply.ok === false) return;
  }
  const length = player.d || song.length;
  await call('seek', { to: fraction * length });
}

// ---- Playback ----

async function play(id) {
  const reply = await call('play', { id });
  if (reply && reply.ok && !reply.superseded) player = { id, t: player.id === id ? player.t : 0, d: player.d, playing: true };
  renderPlayButton();
  return reply;
}

async function togglePlay() {
  if (!cardId) return;
  if (player.id === cardId && player.playing) { await call('pause'); player.playing = false; }
  else if (player.id === cardId) {
    const reply = await call('resume');
    if (reply && reply.playing) player.playing = true;
    else await play(cardId);
  } else await play(cardId);
  renderPlayButton();
}

// ---- Answers ----

async function answer(id, value, fromFeed) {
  if (!id) return;
  const prev = id in state.answers ? state.answers[id] : null;
  if (prev === value) return;
  const reply = await call('answer', { changes: { [id]: value } });
  if (!reply || reply.ok === false) return;
  undo.push({ id, prev });
  setAnswer(id, value);
  if (value && fromFeed) {
    const seconds = heard.get(id);
    await call('listen', seconds == null ? { id, v: value } : { id, v: value, s: Math.round(seconds * 10) / 10 });
  }
  status(value ? `${value === 'Y' ? 'Kept' : 'Cut'}: ${songName(state.songs.get(id) || { title: id })}` : 'Back in the Feed.');
  const wasPlaying = player.id === id && player.playing;
  render();
  if (fromFeed && cardId && state.settings.autoplay) await play(cardId);
  else if (wasPlaying && fromFeed) { await call('pause'); player.playing = false; renderPlayButton(); }
}

function setAnswer(id, value) {
  if (value == null) delete state.answers[id];
  else state.answers[id] = value;
}

async function undoLast() {
  const last = undo.pop();
  if (!last) { status('Nothing to undo.'); return; }
  const reply = await call('answer', { changes: { [last.id]: last.prev } });
  if (!reply || reply.ok === false) { undo.push(last); return; }
  setAnswer(last.id, last.prev);
  status('Undone.');
  render();
}

// ---- Finish ----

async function trashCut() {
  showView('finish');
  const count = pile('N').length;
  if (!state.folder || count === 0) { status('No Cut songs to move.'); return; }
  if (!confirm(`Move ${count} Cut song${count === 1 ? '' : 's'} to the Recycle Bin?`)) return;
  status('Moving Cut songs to the Recycle Bin…');
  const reply = await call('trashCut', { folder: state.folder });
  if (!reply || reply.ok === false) return;
  for (const id of reply.movedIds) { state.songs.delete(id); delete state.answers[id]; }
  state.trashed = state.trashed.concat(reply.trashed);
  const result = $('trash-result');
  result.replaceChildren();
  const line = document.createElement('p');
  line.textContent = `Moved ${reply.moved} (${(reply.bytes / 1048576).toFixed(1)} MB). Already gone: ${reply.gone}. Failed: ${reply.failed.length}.`;
  result.append(line);
  for (const f of reply.failed) {
    const p = document.createElement('p');
    p.className = 'failed';
    p.textContent = `${f.rel}: ${f.error}`;
    result.append(p);
  }
  status(`Moved ${reply.moved} to the Recycle Bin.`);
  render();
}

async function exportCsv() {
  const reply = await call('exportCSV');
  if (reply && reply.path) status(`Decisions saved to ${reply.path}`);
}

async function exportPlaylist() {
  const reply = await call('exportPlaylist');
  if (reply && reply.path) status(`Playlist of ${reply.count} Kept song${reply.count === 1 ? '' : 's'} saved to ${reply.path}`);
}

// ---- Rendering ----

function showView(name) {
  view = name;
  $('help').hidden = true;
  render();
}

function render() {
  for (const section of document.querySelectorAll('.view')) section.classList.toggle('shown', section.id === view);
  for (const button of document.querySelectorAll('nav [data-view]')) button.classList.toggle('active', button.dataset.view === view);
  renderFolder();
  renderFeed();
  if (view === 'piles') renderPiles();
  if (view === 'finish') renderFinish();
}

function renderFolder() {
  $('folder-name').textContent = state.folderName || '';
  $('choose').textContent = state.folder ? 'Choose…' : 'Choose Music Folder';
  $('rescan').hidden = $('show-folder').hidden = !state.folder;
  const p = state.progress;
  let text = '';
  if (p && state.folder) {
    if (p.phase === 'scanning') text = `Scanning… ${p.found} found`;
    else if (p.phase === 'analyzing') text = `Analysing ${p.analyzed} of ${p.total}`;
    else text = `${p.total} song${p.total === 1 ? '' : 's'}, ${p.analyzed} analysed`;
    if (p.skipped) text += ` · ${p.skipped} skipped: ${p.skippedPaths.join(', ')}`;
  }
  $('progress').textContent = text;
  const banners = $('banners');
  banners.replaceChildren();
  const banner = (message) => { const div = document.createElement('div'); div.className = 'banner'; div.textContent = message; banners.append(div); };
  if (state.saveError) banner(state.saveError);
  if (state.missingFolder || (p && p.folderMissing && state.folder))
    banner(`Your music folder “${state.missingFolder ? state.missingFolder.name : state.folderName}” can't be found. Plug in its drive or choose it again.`);
}

function renderFeed() {
  const queue = unanswered();
  const next = queue.length ? queue[0].id : null;
  const changed = next !== cardId;
  cardId = next;
  $('left').textContent = state.folder ? `${queue.length} left` : '';
  $('start-at').value = state.settings.startAt;
  $('start-at-text').textContent = `${Math.round(state.settings.startAt * 100)}%`;
  $('autoplay').checked = state.settings.autoplay;
  const song = cardId && state.songs.get(cardId);
  $('card-song').hidden = !song;
  $('card-empty').hidden = !!song;
  if (!song) {
    $('card-empty').textContent = !state.folder ? 'Choose a music folder to begin.'
      : state.songs.size ? 'Every song has an answer. See Piles or Finish.' : 'No songs found yet.';
    waveDrawn = false;
    return;
  }
  $('card-title').textContent = song.title;
  $('card-artist').textContent = song.artist;
  const facts = $('card-facts');
  facts.replaceChildren();
  const fact = (name, value) => {
    if (value == null || value === '') return;
    const div = document.createElement('div');
    const dt = document.createElement('dt'); dt.textContent = name;
    const dd = document.createElement('dd'); dd.textContent = value;
    div.append(dt, dd); facts.append(div);
  };
  fact('Genre', song.genre);
  fact('BPM', song.bpm != null ? Math.round(song.bpm) : null);
  fact('Length', clock(song.length));
  fact('Loudness', song.loud != null ? `${song.loud.toFixed(1)} LUFS` : song.analyzed ? '' : 'analysing…');
  fact('Quality', quality(song));
  if (changed) {
    call('prioritize', { ids: queue.slice(0, 6).map((s) => s.id) });
  }
  if (changed || !waves.get(cardId)) {
    const id = cardId;
    fetchWave(id).then(() => { if (cardId === id) waveDrawn = drawWave($('card-wave'), id); });
  }
  waveDrawn = drawWave($('card-wave'), cardId);
  renderTime();
  renderPlayButton();
}

function renderTime() {
  const song = cardId && state.songs.get(cardId);
  if (!song) return;
  const here = player.id === cardId;
  $('card-time').textContent = `${clock(here ? player.t : 0)} / ${clock(here && player.d ? player.d : song.length)}`;
}

function renderPlayButton() {
  $('play').firstChild.textContent = player.id === cardId && player.playing ? 'Pause ' : 'Play ';
}

function pileItem(song, value) {
  const li = document.createElement('li');
  const name = document.createElement('div');
  name.className = 'name';
  name.textContent = songName(song);
  const canvas = document.createElement('canvas');
  canvas.width = 800; canvas.height = 72;
  canvas.dataset.id = song.id;
  canvas.addEventListener('click', (event) => seekOn(canvas, song.id, event));
  const button = (text, action) => { const b = document.createElement('button'); b.textContent = text; b.addEventListener('click', action); li.append(b); };
  li.append(name, canvas);
  button('Play', () => play(song.id));
  button(value === 'Y' ? 'Move to Cut' : 'Move to Kept', () => answer(song.id, value === 'Y' ? 'N' : 'Y', false));
  button('Back to Feed', () => answer(song.id, null, false));
  button('Show in File Explorer', () => call('reveal', { id: song.id }));
  drawWave(canvas, song.id);
  return li;
}

function renderPiles() {
  const missing = [];
  for (const [value, list, count] of [['Y', 'kept-list', 'kept-count'], ['N', 'cut-list', 'cut-count']]) {
    const songs = pile(value);
    $(count).textContent = songs.length;
    $(list).replaceChildren(...songs.map((song) => pileItem(song, value)));
    for (const song of songs) if (!waves.get(song.id) && song.analyzed) missing.push(song.id);
  }
  if (missing.length) fetchWaves(missing).then(() => {
    for (const canvas of document.querySelectorAll('#piles canvas')) drawWave(canvas, canvas.dataset.id);
  });
}

function renderFinish() {
  const kept = pile('Y').length, cut = pile('N').length, left = unanswered().length;
  $('counts').textContent = `Kept ${kept} · Cut ${cut} · Unanswered ${left}`;
  $('trash-cut').disabled = cut === 0;
  $('trashed-list').replaceChildren(...state.trashed.map((t) => {
    const li = document.createElement('li');
    li.textContent = `${songName(t)} — ${t.rel}`;
    return li;
  }));
}

function redrawPlayhead() {
  if (cardId && view === 'feed') drawWave($('card-wave'), cardId);
  if (view === 'piles') for (const canvas of document.querySelectorAll(`#piles canvas[data-id="${player.id}"]`)) drawWave(canvas, player.id);
  renderTime();
  renderPlayButton();
}

// ---- Pushes from the host ----

window.kuratorEvent = (name, payload) => {
  switch (name) {
    case 'songs':
      for (const song of payload.songs) {
        const old = state.songs.get(song.id);
        state.songs.set(song.id, song);
        if (old && !old.analyzed && song.analyzed) waves.delete(song.id);
      }
      render();
      break;
    case 'removed':
      for (const id of payload.ids) { state.songs.delete(id); waves.delete(id); }
      render();
      break;
    case 'progress':
      state.progress = payload;
      renderFolder();
      break;
    case 'time': {
      if (lastTime && lastTime.id === payload.id && lastTime.playing && payload.t > lastTime.t && payload.t - lastTime.t < 1.5)
        heard.set(payload.id, (heard.get(payload.id) || 0) + payload.t - lastTime.t);
      lastTime = payload;
      player = { id: payload.id, t: payload.t, d: payload.d, playing: payload.playing };
      redrawPlayhead();
      break;
    }
    case 'ended':
      if (player.id === payload.id) player.playing = false;
      redrawPlayhead();
      break;
    case 'saveError':
      state.saveError = payload.error;
      renderFolder();
      break;
    case 'folder':
      undo.length = 0;
      waves.clear();
      loadState();
      break;
    case 'menu':
      menu(payload.action);
      break;
  }
};

function menu(action) {
  switch (action) {
    case 'exportCSV': exportCsv(); break;
    case 'exportPlaylist': exportPlaylist(); break;
    case 'trashCut': trashCut(); break;
    case 'undo': undoLast(); break;
    case 'focusFeed': showView('feed'); break;
    case 'focusPiles': showView('piles'); break;
    case 'focusFinish': showView('finish'); break;
    case 'help': $('help').hidden = false; break;
  }
}

// ---- Controls ----

$('choose').addEventListener('click', async () => {
  const reply = await call('chooseFolder');
  if (reply && reply.ok !== false) { undo.length = 0; waves.clear(); await loadState(); }
});
$('rescan').addEventListener('click', () => call('rescan'));
$('show-folder').addEventListener('click', () => call('showFolder'));
for (const button of document.querySelectorAll('nav [data-view]')) button.addEventListener('click', () => showView(button.dataset.view));
$('help-button').addEventListener('click', () => { $('help').hidden = false; });
$('help-close').addEventListener('click', () => { $('help').hidden = true; });
$('credit').addEventListener('click', (event) => { event.preventDefault(); call('openURL', { url: event.currentTarget.href }); });
$('play').addEventListener('click', togglePlay);
$('keep').addEventListener('click', () => answer(cardId, 'Y', true));
$('cut').addEventListener('click', () => answer(cardId, 'N', true));
$('card-wave').addEventListener('click', (event) => cardId && seekOn($('card-wave'), cardId, event));
$('start-at').addEventListener('change', async (event) => {
  const value = Number(event.target.value);
  const reply = await call('setting', { key: 'startAt', value });
  if (reply && reply.ok) state.settings.startAt = value;
  renderFeed();
});
$('autoplay').addEventListener('change', async (event) => {
  const value = event.target.checked;
  const reply = await call('setting', { key: 'autoplay', value });
  if (reply && reply.ok) state.settings.autoplay = value;
  renderFeed();
});
$('trash-cut').addEventListener('click', trashCut);
$('export-csv').addEventListener('click', exportCsv);
$('export-playlist').addEventListener('click', exportPlaylist);

document.addEventListener('keydown', (event) => {
  if (event.ctrlKey || event.altKey || event.metaKey) return;
  if (event.target.closest && event.target.closest('input, textarea, [contenteditable]')) return;
  if (event.key === 'Escape') { $('help').hidden = true; return; }
  if (view !== 'feed') return;
  if (event.key === ' ') { event.preventDefault(); togglePlay(); }
  else if (event.key === 'k' || event.key === 'K') answer(cardId, 'Y', true);
  else if (event.key === 'x' || event.key === 'X') answer(cardId, 'N', true);
});

// What the page shows, for the self test (SelfTest.AskPage).
window.kuratorSelfTest = () => ({ songs: state.songs.size, card: cardId, view, waveDrawn });

loadState();
