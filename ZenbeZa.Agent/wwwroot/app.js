'use strict';
// Panel del visor: estado, ajustes y favoritos por el puente local (/bridge); las sesiones como
// visor, con el WebRTC del navegador; los archivos por el relevo del servidor, cifrados igual que
// FileTransfer (AES-GCM por bloques de 64 KiB, SHA-256 al final).
const $ = id => document.getElementById(id);
const enc = new TextEncoder();
const CHUNK = 64 * 1024;
const STATES = { offline: 'Sin conexión', connecting: 'Conectando…', online: 'En línea', rejected: 'Rechazado' };
const REASONS = {
  license_invalid: 'código de activación no válido', blocked: 'equipo bloqueado', revoked: 'equipo revocado',
  outdated: 'versión antigua', user: 'el otro equipo rechazó la conexión', busy: 'el equipo está en otra sesión',
  offline: 'el equipo no está en línea', policy: 'acceso desatendido no permitido', timeout: 'no se pudo reconectar',
  error: 'error de la sesión',
};
let bridge, mode = {}, sess = null, pendingPassword = null;
const tickets = new Map(); // fid → función que recibe el token del relevo

const fmtId = id => { const d = (id || '').replace(/\D/g, ''); return d.length === 9 ? `${d.slice(0, 3)} ${d.slice(3, 6)} ${d.slice(6)}` : d; };
const send = m => { if (bridge && bridge.readyState === WebSocket.OPEN) bridge.send(JSON.stringify(m)); };
const control = m => { if (sess?.dc?.readyState !== 'open') return false; sess.dc.send(JSON.stringify(m)); return true; };
const b64 = buf => btoa(String.fromCharCode(...new Uint8Array(buf)));
const unb64 = s => Uint8Array.from(atob(s), c => c.charCodeAt(0));
const hex = bytes => [...new Uint8Array(bytes)].map(x => x.toString(16).padStart(2, '0')).join('');
const fromHex = h => Uint8Array.from(h.match(/../g), x => parseInt(x, 16));
const fingerprint = sdp => ((/a=fingerprint:sha-256\s+([0-9A-Fa-f:]{95})/.exec(sdp) || [])[1] || '').toUpperCase();
const sleep = ms => new Promise(r => setTimeout(r, ms));
const size = b => b < 1048576 ? `${Math.round(b / 1024)} KB` : b < 1073741824 ? `${(b / 1048576).toFixed(1)} MB` : `${(b / 1073741824).toFixed(2)} GB`;
const waiter = () => { let resolve; const promise = new Promise(r => resolve = r); return { promise, resolve }; };
// Nonce de 12 bytes: 4 ceros y el desplazamiento del bloque.
const nonceFor = offset => { const iv = new Uint8Array(12); new DataView(iv.buffer).setBigUint64(4, BigInt(offset)); return iv; };

function button(text, onclick) {
  const b = document.createElement('button');
  b.type = 'button'; b.textContent = text; b.onclick = onclick;
  return b;
}

function item(text, onclick, ...buttons) {
  const li = document.createElement('li');
  const span = document.createElement('span');
  span.textContent = text;
  if (onclick) { span.style.cursor = 'pointer'; span.onclick = onclick; }
  li.append(span, ...buttons);
  return li;
}

// ------------------------------------------------------------------ puente

async function start() {
  mode = await (await fetch('/api/mode')).json();
  $('my-id').textContent = fmtId(mode.myId);
  if (mode.app) {
    $('settings').hidden = false;
    $('version').textContent = 'Versión ' + (mode.version || '');
  }
  connectBridge();
}

function connectBridge() {
  bridge = new WebSocket(`ws://${location.host}/bridge`);
  bridge.onopen = () => {
    send({ t: 'fav.list' });
    send({ t: 'history.get' });
    if (mode.app) { send({ t: 'app.autostart.get' }); send({ t: 'app.unattended.get' }); }
  };
  bridge.onmessage = e => onBridge(JSON.parse(e.data));
  // El puente se reinicia con el agente: se vuelve a conectar solo.
  bridge.onclose = () => { showState('offline'); setTimeout(connectBridge, 2000); };
}

function showState(state, reason) {
  const e = $('state');
  e.className = 'state ' + state;
  e.textContent = (STATES[state] || state) + (reason ? ` (${REASONS[reason] || reason})` : '');
}

function onBridge(m) {
  const mine = sess && m.sid === sess.sid;
  switch (m.t) {
    case 'bridge.state':
      showState(m.state, m.state === 'rejected' ? m.reason : null);
      if (m.myId) $('my-id').textContent = fmtId(m.myId);
      if (m.state === 'online') send({ t: 'history.get' });
      break;
    case 'favorites': renderFavorites(m.items || []); break;
    case 'history': renderHistory(m.items || []); break;
    case 'app.license': $('license-msg').textContent = m.error || 'Código aplicado: ' + m.code; break;
    case 'app.autostart':
      $('autostart').checked = !!m.enabled;
      $('autostart-msg').textContent = m.error || '';
      break;
    case 'app.unattended':
      $('unattended-state').textContent = m.enabled ? '(activado)' : '(desactivado)';
      $('ua-allowed').value = (m.allowed || []).join(', ');
      $('ua-msg').textContent = m.error || (m.enabled ? 'Guardado.' : '');
      break;
    case 'session.ready': if (m.role === 'controller') openSession(m); break;
    case 'session.resume':
      if (mine) { sess.ice = m.ice; setState('Reconectando…'); sess.outgoing.forEach(o => o.stop('se cortó la conexión')); offer(); }
      break;
    case 'rtc.answer': if (mine) sess.pc.setRemoteDescription({ type: 'answer', sdp: m.sdp }); break;
    case 'rtc.ice':
      if (mine && m.candidate) sess.pc.addIceCandidate({ candidate: m.candidate, sdpMid: m.sdpMid, sdpMLineIndex: m.sdpMLineIndex }).catch(() => {});
      break;
    case 'session.auth': if (mine) setState(m.ok ? 'Autorizado' : 'No autorizado'); break;
    case 'session.peer': if (mine) setState(m.online ? 'El equipo remoto volvió' : 'El equipo remoto se desconectó…'); break;
    case 'session.ended': ended(m); break;
    case 'relay.ticket': tickets.get(m.fid)?.(m.token); break;
  }
}

function renderFavorites(items) {
  $('favorites').replaceChildren(...items.map(f => item(`${f.name || 'Sin nombre'} — ${fmtId(f.id)}`,
    () => { $('to').value = fmtId(f.id); }, button('Borrar', () => send({ t: 'fav.delete', id: f.id })))));
}

function renderHistory(items) {
  $('history').replaceChildren(...items.map(h => item(
    `${new Date(h.time).toLocaleString()} — ${h.role === 'controller' ? 'a' : 'desde'} ${h.peerName || ''} ${fmtId(h.peerId)}`,
    () => { $('to').value = fmtId(h.peerId); })));
}

// ---------------------------------------------------------------- sesión

$('unattended').onchange = () => { $('password').hidden = !$('unattended').checked; };

$('connect-form').onsubmit = e => {
  e.preventDefault();
  const unattended = $('unattended').checked;
  pendingPassword = unattended ? $('password').value : null;
  $('connect-msg').textContent = 'Solicitando conexión…';
  send({ t: 'connect.request', to: $('to').value.replace(/\D/g, ''), mode: unattended ? 'unattended' : 'attended' });
};

$('fav-add').onclick = () => send({ t: 'fav.save', id: $('to').value, name: $('fav-name').value });
$('history-get').onclick = () => send({ t: 'history.get' });

function setState(text) { $('session-state').textContent = text; }

function openSession(m) {
  sess = { sid: m.sid, ice: m.ice || [], password: pendingPassword, incoming: new Map(), outgoing: new Map() };
  $('connect-msg').textContent = '';
  $('peer').textContent = m.peer?.name || '';
  $('chat').textContent = '';
  $('files').replaceChildren();
  $('home').hidden = true;
  $('session').hidden = false;
  setState('Conectando…');
  offer();
}

// Oferta con el canal de control y el vídeo solo de recepción (también al reanudar).
async function offer() {
  const s = sess;
  s.pc?.close();
  const pc = s.pc = new RTCPeerConnection({ iceServers: s.ice });
  const dc = s.dc = pc.createDataChannel('control');
  pc.addTransceiver('video', { direction: 'recvonly' });
  pc.ontrack = e => { $('video').srcObject = e.streams[0] || new MediaStream([e.track]); };
  pc.onicecandidate = e => {
    if (e.candidate) send({ t: 'rtc.ice', sid: s.sid, candidate: e.candidate.candidate, sdpMid: e.candidate.sdpMid, sdpMLineIndex: e.candidate.sdpMLineIndex });
  };
  pc.onconnectionstatechange = () => {
    if (pc !== s.pc) return;
    if (pc.connectionState === 'connected') setState('Conectado');
    if (pc.connectionState === 'failed') { setState('Reconectando…'); send({ t: 'rtc.restart', sid: s.sid }); }
  };
  dc.onmessage = e => onControl(JSON.parse(e.data));
  await pc.setLocalDescription(await pc.createOffer());
  s.offerSdp = pc.localDescription.sdp;
  send({ t: 'rtc.offer', sid: s.sid, sdp: s.offerSdp });
}

function ended(m) {
  if (!sess || m.sid !== sess.sid) {
    $('connect-msg').textContent = 'No se pudo conectar: ' + (REASONS[m.reason] || m.reason || '');
    return;
  }
  sess.pc?.close();
  sess.incoming.forEach(i => i.cancel());
  sess.outgoing.forEach(o => o.stop('la sesión terminó'));
  sess = null;
  $('video').srcObject = null;
  $('session').hidden = true;
  $('home').hidden = false;
  $('connect-msg').textContent = m.by === 'host' && m.reason === 'user' ? 'El otro equipo terminó la sesión.'
    : m.by === 'controller' ? 'Sesión terminada.' : 'Sesión terminada: ' + (REASONS[m.reason] || m.reason || '');
  send({ t: 'history.get' });
}

$('end').onclick = () => send({ t: 'session.end', sid: sess.sid, reason: 'user' });

function onControl(m) {
  switch (m.t) {
    case 'chat': chatLine('Remoto', m.text); break;
    case 'auth.challenge': sess.challenge = m; prove(); break;
    case 'auth.result':
      setState(m.ok ? 'Contraseña aceptada' : `Contraseña incorrecta: quedan ${m.left} intentos`);
      if (!m.ok && m.left > 0) {
        sess.password = prompt(`Contraseña incorrecta. Quedan ${m.left} intentos. Escríbala de nuevo:`);
        if (sess.password) prove();
      }
      break;
    case 'pointer': pointer(m); break;
    case 'pointer.shape': shape(m); break;
    default: if (m.t?.startsWith('file.')) onFile(m);
  }
}

// Prueba de la contraseña: clave PBKDF2-SHA256 (100 000 iteraciones) sobre la sal del anfitrión;
// HMAC-SHA256 del nonce y de las huellas de ambos lados.
async function prove() {
  const s = sess, ch = s.challenge;
  if (!s.password) s.password = prompt('El equipo remoto pide su contraseña de acceso desatendido:');
  if (!s.password) { setState('El equipo remoto pide su contraseña de acceso desatendido'); return; }
  const base = await crypto.subtle.importKey('raw', enc.encode(s.password), 'PBKDF2', false, ['deriveBits']);
  const bits = await crypto.subtle.deriveBits({ name: 'PBKDF2', hash: 'SHA-256', salt: unb64(ch.salt), iterations: 100000 }, base, 256);
  const key = await crypto.subtle.importKey('raw', bits, { name: 'HMAC', hash: 'SHA-256' }, false, ['sign']);
  const text = `${ch.nonce}\n${fingerprint(s.pc.remoteDescription.sdp)}\n${fingerprint(s.offerSdp)}`;
  control({ t: 'auth.proof', mac: b64(await crypto.subtle.sign('HMAC', key, enc.encode(text))) });
}

function chatLine(who, text) {
  const div = document.createElement('div');
  div.textContent = `${who}: ${text}`;
  $('chat').append(div);
  $('chat').scrollTop = $('chat').scrollHeight;
}

$('chat-form').onsubmit = e => {
  e.preventDefault();
  const text = $('chat-text').value.trim();
  if (!text || !sess) return;
  control({ t: 'chat', text });
  chatLine('Yo', text);
  $('chat-text').value = '';
};

// El cursor lo dibuja el visor: posición en píxeles del vídeo, forma en BGRA a tamaño de pantalla,
// que la escala del vídeo (m.scale) lleva a píxeles del vídeo.
function pointer(m) {
  const c = $('cursor'), v = $('video');
  const k = v.videoWidth ? v.clientWidth / v.videoWidth : 1;
  c.hidden = !m.visible || !c.width;
  c.style.left = `${(m.x - (+c.dataset.hx || 0) * m.scale) * k}px`;
  c.style.top = `${(m.y - (+c.dataset.hy || 0) * m.scale) * k}px`;
  c.style.width = `${c.width * m.scale * k}px`;
}

function shape(m) {
  const c = $('cursor'), bgra = unb64(m.bgra), img = new ImageData(m.w, m.h);
  for (let i = 0; i < bgra.length; i += 4) {
    img.data[i] = bgra[i + 2]; img.data[i + 1] = bgra[i + 1]; img.data[i + 2] = bgra[i]; img.data[i + 3] = bgra[i + 3];
  }
  c.width = m.w; c.height = m.h;
  c.dataset.hx = m.hx; c.dataset.hy = m.hy;
  c.getContext('2d').putImageData(img, 0, 0);
}

// --------------------------------------------------------------- archivos

function fileRow(label) {
  const li = item(label);
  const status = document.createElement('span');
  status.className = 'msg';
  li.append(' ', status);
  $('files').append(li);
  return (text, ...buttons) => { li.querySelectorAll('button').forEach(b => b.remove()); status.textContent = text; li.append(...buttons); };
}

// Abre el relevo de la transferencia: quien envía pide el cupo; el otro espera su ticket.
function openRelay(s, fid, sending) {
  return new Promise((resolve, reject) => {
    const timer = setTimeout(() => { tickets.delete(fid); reject(new Error('sin respuesta del servidor para el relevo')); }, 20000);
    tickets.set(fid, token => {
      tickets.delete(fid);
      clearTimeout(timer);
      const ws = new WebSocket(mode.relay.replace(/^http/, 'ws') + '/relay?t=' + encodeURIComponent(token));
      ws.binaryType = 'arraybuffer';
      ws.onmessage = e => { if (typeof e.data === 'string' && e.data.includes('"ready"')) { ws.onmessage = null; resolve(ws); } };
      ws.onerror = () => reject(new Error('no se pudo abrir el relevo'));
    });
    if (sending) send({ t: 'relay.open', sid: s.sid, fid });
  });
}

$('send-file').onclick = () => $('file-pick').click();
$('file-pick').onchange = () => {
  const file = $('file-pick').files[0];
  $('file-pick').value = '';
  if (file && sess) sendFile(sess, file);
};

async function sendFile(s, file) {
  const fid = hex(crypto.getRandomValues(new Uint8Array(16)));
  const raw = crypto.getRandomValues(new Uint8Array(32));
  const row = fileRow(`↑ ${file.name} (${size(file.size)})`);
  const t = { answer: waiter(), verdict: waiter() };
  // file.bad, file.cancel o el fin de la conexión paran el envío en cualquier punto.
  t.stop = why => { t.stopped ??= why; t.answer.resolve(why); t.verdict.resolve(why); };
  s.outgoing.set(fid, t);
  let ws;
  try {
    if (!control({ t: 'file.offer', fid, name: file.name, size: file.size, key: b64(raw) })) throw new Error('el canal de control no está abierto');
    row('esperando respuesta…');
    const answer = await t.answer.promise;
    if (answer !== 'accept') return row(t.stopped ? 'falló: ' + t.stopped : 'rechazado (' + answer + ')');
    const key = await crypto.subtle.importKey('raw', raw, 'AES-GCM', false, ['encrypt']);
    ws = await openRelay(s, fid, true);
    for (let offset = 0; offset < file.size; offset += CHUNK) {
      const plain = await file.slice(offset, offset + CHUNK).arrayBuffer();
      // Bloque: desplazamiento de 8 bytes big-endian, cifrado y etiqueta de 16 bytes; el fid va como datos asociados.
      const sealed = new Uint8Array(await crypto.subtle.encrypt({ name: 'AES-GCM', iv: nonceFor(offset), additionalData: fromHex(fid) }, key, plain));
      const frame = new Uint8Array(8 + sealed.length);
      new DataView(frame.buffer).setBigUint64(0, BigInt(offset));
      frame.set(sealed, 8);
      while (ws.bufferedAmount > 4 * CHUNK && ws.readyState === WebSocket.OPEN && !t.stopped) await sleep(10);
      if (t.stopped) throw new Error(t.stopped);
      if (ws.readyState !== WebSocket.OPEN) throw new Error('el relevo se cerró');
      ws.send(frame);
      row(`${Math.round((offset + plain.byteLength) * 100 / file.size)} %`);
    }
    control({ t: 'file.done', fid, sha256: hex(await crypto.subtle.digest('SHA-256', await file.arrayBuffer())) });
    const verdict = await t.verdict.promise;
    row(verdict === 'ok' ? 'enviado' : 'falló: ' + verdict);
  } catch (err) {
    if (!t.stopped) control({ t: 'file.cancel', fid });
    row('falló: ' + err.message);
  } finally {
    s.outgoing.delete(fid);
    ws?.close();
  }
}

function onFile(m) {
  const s = sess, out = s.outgoing.get(m.fid);
  switch (m.t) {
    case 'file.offer': offered(s, m); break;
    case 'file.accept': out?.answer.resolve('accept'); break;
    case 'file.reject': out?.answer.resolve(m.reason || 'user'); break;
    case 'file.ok': out?.verdict.resolve('ok'); break;
    case 'file.bad': out?.stop(m.reason === 'tamper' ? 'datos alterados en el camino' : 'el otro equipo no pudo verificarlo'); break;
    case 'file.done': s.incoming.get(m.fid)?.sha.resolve(m.sha256); break;
    case 'file.cancel':
      out?.stop('cancelado');
      s.incoming.get(m.fid)?.cancel();
      break;
  }
}

function offered(s, m) {
  const row = fileRow(`↓ ${m.name} (${size(m.size)})`);
  row('', button('Aceptar', () => receive(s, m, row)), button('Rechazar', () => {
    control({ t: 'file.reject', fid: m.fid, reason: 'user' });
    row('rechazado');
  }));
}

async function receive(s, m, row) {
  let ws, failed = null;
  const inc = { sha: waiter(), cancel: () => { failed = 'cancelado'; ws?.close(); inc.sha.resolve(null); } };
  s.incoming.set(m.fid, inc);
  row('recibiendo…');
  try {
    const key = await crypto.subtle.importKey('raw', unb64(m.key), 'AES-GCM', false, ['decrypt']);
    const opening = openRelay(s, m.fid, false); // a la escucha antes de aceptar
    control({ t: 'file.accept', fid: m.fid });
    ws = await opening;
    const parts = [];
    let received = 0;
    await new Promise((resolve, reject) => {
      if (m.size === 0) return resolve();
      let chain = Promise.resolve();
      ws.onmessage = e => {
        chain = chain.then(async () => {
          const f = new Uint8Array(e.data), offset = Number(new DataView(f.buffer).getBigUint64(0));
          if (offset !== received || received + f.length - 24 > m.size) throw new Error('datos fuera de orden o de más');
          const plain = new Uint8Array(await crypto.subtle.decrypt({ name: 'AES-GCM', iv: nonceFor(offset), additionalData: fromHex(m.fid) }, key, f.subarray(8)));
          parts.push(plain);
          received += plain.length;
          row(`${Math.round(received * 100 / m.size)} %`);
          if (received >= m.size) resolve();
        }).catch(reject);
      };
      ws.onclose = () => reject(new Error(failed || 'el canal se cerró antes de terminar'));
    });
    const expected = await inc.sha.promise;
    if (expected === null) throw new Error(failed);
    const blob = new Blob(parts);
    const ok = hex(await crypto.subtle.digest('SHA-256', await blob.arrayBuffer())) === expected.toLowerCase();
    control({ t: ok ? 'file.ok' : 'file.bad', fid: m.fid });
    if (!ok) return row('falló: el SHA-256 no coincide; se descartó');
    const a = document.createElement('a');
    a.href = URL.createObjectURL(blob);
    a.download = m.name;
    a.click();
    row('recibido');
  } catch (err) {
    // Un bloque alterado no pasa el descifrado autenticado (OperationError).
    if (!failed) control({ t: 'file.bad', fid: m.fid, reason: err.name === 'OperationError' ? 'tamper' : 'io' });
    row('falló: ' + (err.name === 'OperationError' ? 'datos alterados en el camino' : err.message));
  } finally {
    s.incoming.delete(m.fid);
    ws?.close();
  }
}

// ---------------------------------------------------------------- ajustes

$('license-form').onsubmit = e => { e.preventDefault(); send({ t: 'app.license.activate', code: $('license').value }); };
$('autostart').onchange = () => send({ t: 'app.autostart.set', enabled: $('autostart').checked });
$('unattended-form').onsubmit = e => {
  e.preventDefault();
  send({ t: 'app.unattended.set', password: $('ua-password').value, allowed: $('ua-allowed').value });
  $('ua-password').value = '';
};
$('ua-off').onclick = () => send({ t: 'app.unattended.off' });

start();
