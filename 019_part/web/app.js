// The phone side of the remote: signs in over the WebSocket with an HMAC over both nonces (the
// pairing secret from the code's "#k=", later the device token kept here), then sends the pointer,
// text, voice and files, and shows what the PC sends back.
"use strict";
const $ = id => document.getElementById(id);
const enc = new TextEncoder();
let ws = null, secret = null, sn = "", cn = "", welcomed = false, seq = 0, lastErr = "";
const waiting = {};              // id -> resolve, for replies that carry "re"
let incoming = null;             // the file the PC is sending: {id, name, size, parts}

function log(s) { const l = $("log"); l.textContent = (s + "\n" + l.textContent).slice(0, 4000); }
function b64url(b) { return btoa(String.fromCharCode.apply(null, new Uint8Array(b))).replace(/\+/g, "-").replace(/\//g, "_").replace(/=+$/, ""); }
function unb64url(s) { const t = atob(s.replace(/-/g, "+").replace(/_/g, "/")); return Uint8Array.from(t, c => c.charCodeAt(0)); }
async function hmac(key, text) {
  const k = await crypto.subtle.importKey("raw", key, { name: "HMAC", hash: "SHA-256" }, false, ["sign"]);
  return new Uint8Array(await crypto.subtle.sign("HMAC", k, enc.encode(text)));
}
function saved() { try { return JSON.parse(localStorage.getItem("slyremote")); } catch (e) { return null; } }
function send(o) { if (ws && ws.readyState === 1) ws.send(JSON.stringify(o)); }
function ask(o) { o.id = ++seq; send(o); return new Promise(r => { waiting[o.id] = r; }); }

function connect() {
  $("connect").hidden = true; $("state").textContent = "connecting…"; welcomed = false; lastErr = "";
  ws = new WebSocket("wss://" + location.host + "/ws");
  ws.binaryType = "arraybuffer";
  ws.onmessage = e => typeof e.data === "string" ? onText(JSON.parse(e.data)) : onBinary(new Uint8Array(e.data));
  ws.onclose = () => {
    $("state").textContent = "disconnected" + (lastErr ? " (" + lastErr + ")" : "");
    if (welcomed) setTimeout(connect, 2000); else $("connect").hidden = false;
  };
}

async function onText(m) {
  switch (m.t) {
    case "hello": {
      sn = m.sn; $("pc").textContent = m.pc;
      const dev = saved(), k = /#k=([\w-]+)/.exec(location.hash);
      cn = b64url(crypto.getRandomValues(new Uint8Array(16)));
      if (dev) secret = unb64url(dev.tok);
      else if (k) secret = unb64url(k[1]);
      else { lastErr = "scan the pairing code on the PC"; ws.close(); return; }
      send({ t: "auth", v: 1, dev: dev ? dev.dev : "new", cn: cn, mac: b64url(await hmac(secret, "c|" + sn + "|" + cn)) });
      return;
    }
    case "welcome":
      if (m.mac !== b64url(await hmac(secret, "s|" + cn + "|" + sn))) { lastErr = "the PC could not prove itself"; ws.close(); return; }
      if (m.new) {
        localStorage.setItem("slyremote", JSON.stringify({ dev: m.dev, tok: b64url(await hmac(secret, "token|" + sn + "|" + cn)) }));
        history.replaceState(null, "", "/");
      }
      welcomed = true; $("state").textContent = "connected as " + m.name; $("name").value = m.name;
      showScopes(m.scopes);
      return;
    case "scopes": showScopes(m.scopes); $("state").textContent = "connected as " + m.name; return;
    case "pong": $("state").textContent = "connected, " + (Date.now() - m.c) + " ms"; break;
    case "err":
      lastErr = m.code + (m.scope ? " " + m.scope : "");
      if (m.code === "unknown device") localStorage.removeItem("slyremote");
      log("refused: " + lastErr);
      break;
    case "ok": log("ok" + (m.chars !== undefined ? ": " + m.chars + " characters" : "")); break;
    case "ack": log("pointer " + m.n); break;
    case "voice.saved": log("voice saved: " + m.ms + " ms (" + m.file + ")"); break;
    case "file.out": incoming = { id: m.id, name: m.name, size: m.size, parts: [] }; log("receiving " + m.name); break;
    case "file.out.end":
      if (incoming && !m.err) {
        const a = document.createElement("a");
        a.href = URL.createObjectURL(new Blob(incoming.parts)); a.download = incoming.name; a.textContent = incoming.name;
        $("downloads").appendChild(a); $("downloads").appendChild(document.createElement("br"));
      }
      log(m.err ? "file not received: " + m.err : "file received: " + m.size + " bytes");
      incoming = null; break;
    default: log(JSON.stringify(m));
  }
  if (m.re && waiting[m.re]) { waiting[m.re](m); delete waiting[m.re]; }
}

function onBinary(b) {
  if (b[0] === 5) { if (incoming) incoming.parts.push(b.slice(1)); return; }
  // A picture: kind, monitor, metadata length (2 bytes), metadata, then the JPEG.
  const metaLen = (b[2] << 8) | b[3], r = new FileReader();
  r.onload = () => { $("picture").src = r.result; };
  r.readAsDataURL(new Blob([b.slice(4 + metaLen)], { type: "image/jpeg" }));
}

function showScopes(list) {
  $("scopes").textContent = "allowed: " + list.join(", ");
  document.querySelectorAll("section[data-scope]").forEach(s => { s.hidden = list.indexOf(s.dataset.scope) < 0; });
}

// Keeps the socket alive: the PC ends a session that says nothing for 6 s.
setInterval(() => { if (welcomed) send({ t: "ping", id: ++seq, c: Date.now() }); }, 2000);

// ---- pointer: drag to move, tap to click; the buttons hold; the strip scrolls ----
let mx = 0, my = 0, moves = 0, last = null, downAt = 0, travel = 0;
$("pad").addEventListener("pointerdown", e => { last = e; downAt = Date.now(); travel = 0; $("pad").setPointerCapture(e.pointerId); });
$("pad").addEventListener("pointermove", e => {
  if (!last) return;
  mx += (e.clientX - last.clientX) * 1.5; my += (e.clientY - last.clientY) * 1.5;
  travel += Math.abs(e.clientX - last.clientX) + Math.abs(e.clientY - last.clientY); last = e;
});
$("pad").addEventListener("pointerup", () => {
  last = null;
  if (Date.now() - downAt < 250 && travel < 10) { send({ t: "btn", b: "left", d: 1 }); send({ t: "btn", b: "left", d: 0 }); }
});
(function flush() {
  if (mx || my) {
    const o = { t: "ptr", dx: mx, dy: my };
    if (++moves % 30 === 0) o.n = moves;
    send(o); mx = my = 0;
  }
  requestAnimationFrame(flush);
})();
["left", "right"].forEach(b => {
  $(b).addEventListener("pointerdown", () => send({ t: "btn", b: b, d: 1 }));
  $(b).addEventListener("pointerup", () => send({ t: "btn", b: b, d: 0 }));
});
let wy = null;
$("wheel").addEventListener("pointerdown", e => { wy = e.clientY; $("wheel").setPointerCapture(e.pointerId); });
$("wheel").addEventListener("pointermove", e => {
  if (wy === null) return;
  const steps = Math.trunc((wy - e.clientY) / 30);
  if (steps) { send({ t: "wheel", d: steps }); wy -= steps * 30; }
});
$("wheel").addEventListener("pointerup", () => { wy = null; });

// ---- text, name, self-test ----
$("send").onclick = () => { send({ t: "text", id: ++seq, s: $("text").value }); $("text").value = ""; };
$("rename").onclick = () => send({ t: "name", name: $("name").value });
$("selftest").onclick = () => {
  send({ t: "selftest", ua: navigator.userAgent, secure: isSecureContext, subtle: !!(crypto && crypto.subtle),
    mic: !!(navigator.mediaDevices && navigator.mediaDevices.getUserMedia), w: screen.width, h: screen.height });
  log("self-test sent");
};

// ---- voice: 16 kHz 16-bit mono PCM, each frame a binary message starting with 1 ----
let audio = null;
$("talk").addEventListener("pointerdown", async () => {
  if (audio) return;
  audio = {};
  const stream = await navigator.mediaDevices.getUserMedia({ audio: true });
  const ctx = new AudioContext(), src = ctx.createMediaStreamSource(stream), node = ctx.createScriptProcessor(4096, 1, 1);
  const ratio = ctx.sampleRate / 16000;
  let pos = 0;
  node.onaudioprocess = e => {
    const input = e.inputBuffer.getChannelData(0), out = [];
    for (; pos < input.length; pos += ratio) out.push(input[Math.floor(pos)]);
    pos -= input.length;
    const frame = new DataView(new ArrayBuffer(1 + out.length * 2));
    frame.setUint8(0, 1);
    out.forEach((v, i) => frame.setInt16(1 + i * 2, Math.max(-1, Math.min(1, v)) * 32767, true));
    if (ws && ws.readyState === 1) ws.send(frame.buffer);
  };
  src.connect(node); node.connect(ctx.destination);
  audio = { stream: stream, ctx: ctx };
  send({ t: "voice.begin", mode: $("mode").value });
  $("talk").classList.add("on");
});
$("talk").addEventListener("pointerup", () => {
  if (!audio || !audio.ctx) return;
  audio.stream.getTracks().forEach(t => t.stop()); audio.ctx.close(); audio = null;
  send({ t: "voice.end" });
  $("talk").classList.remove("on");
});

// ---- files: file.begin, binary chunks starting with 3, file.end ----
$("file").onchange = async () => {
  for (const f of Array.from($("file").files)) {
    const begun = await ask({ t: "file.begin", name: f.name, size: f.size });
    if (begun.t !== "ok") { log(f.name + " not sent: " + begun.code); continue; }
    for (let at = 0; at < f.size; at += 65536) {
      while (ws.bufferedAmount > 1048576) await new Promise(r => setTimeout(r, 50));
      const part = new Uint8Array(await f.slice(at, at + 65536).arrayBuffer()), chunk = new Uint8Array(part.length + 1);
      chunk[0] = 3; chunk.set(part, 1);
      ws.send(chunk);
    }
    const done = await ask({ t: "file.end" });
    log(done.t === "ok" ? f.name + " sent" : f.name + " not sent: " + done.code);
  }
  $("file").value = "";
};

$("connect").onclick = connect;
connect();
