// Stand-in for the local pilot of the isolated test page ("隔离测试账号"); the real one cannot be had.
// DesktopGrant.CheckLocalExchange starts it beside Hub.exe as `node session-pilot.mjs [--jelly-stage|--b17|--dual]`.
// It listens on 127.0.0.1, prints its base URL as its only stdout line, reads the authorize URL from stdin,
// plays the browser by calling the redirect URI with a code, and issues a Bearer token for that code
// (PKCE S256). Every other route wants the token. It serves no installer it does not have, and it checks
// no pinned hash: the Hub checks the Jelly files and the Tokyo standalone against its own. Node's own modules only.
import http from 'node:http';
import crypto from 'node:crypto';
import fs from 'node:fs';
import path from 'node:path';
import readline from 'node:readline';

const here = process.cwd();
const codes = new Map();   // code -> { challenge, clientId, redirectUri, scope, used }
const tokens = new Map();  // access token -> { scope, expires }
const base64url = (bytes) => bytes.toString('base64').replace(/=+$/, '').replace(/\+/g, '-').replace(/\//g, '_');
const random = () => base64url(crypto.randomBytes(32));
const json = (res, status, body) => { res.writeHead(status, { 'Content-Type': 'application/json' }); res.end(body === undefined ? '' : JSON.stringify(body)); };
const exists = (file) => { try { return fs.statSync(file).isFile(); } catch { return false; } };
const bearer = (req) => {
  const match = /^Bearer (\S+)$/.exec(req.headers.authorization || '');
  const token = match && tokens.get(match[1]);
  return token && token.expires > Date.now() ? match[1] : null;
};
const readBody = (req) => new Promise((resolve) => { let body = ''; req.on('data', (chunk) => { body += chunk; }); req.on('end', () => resolve(body)); });

// Installed files are looked up where the Hub installs them; the pilot only reports what it finds.
const programFiles = process.env.ProgramW6432 || process.env.ProgramFiles || 'C:\\Program Files';
const commonFiles = process.env.CommonProgramW6432 || process.env.CommonProgramFiles || 'C:\\Program Files\\Common Files';
const jellyFiles = [
  path.join(programFiles, 'Jelly Loop', 'Jelly Loop.exe'),
  path.join(commonFiles, 'VST3', 'MIREVIA', 'JellyLoopVST3.vst3', 'Contents', 'x86_64-win', 'JellyLoopVST3.vst3'),
];
const jellyInstaller = path.join(here, 'Jelly-Loop-B7-Setup.exe');

async function token(req, res) {
  const form = new URLSearchParams(await readBody(req));
  const grant = codes.get(form.get('code') || '');
  const verifier = form.get('code_verifier') || '';
  if (form.get('grant_type') !== 'authorization_code' || !grant || grant.used || grant.clientId !== form.get('client_id')
      || grant.redirectUri !== form.get('redirect_uri') || base64url(crypto.createHash('sha256').update(verifier, 'ascii').digest()) !== grant.challenge) {
    return json(res, 400, { error: 'invalid_grant' });
  }
  grant.used = true;
  const accessToken = random();
  tokens.set(accessToken, { scope: grant.scope, expires: Date.now() + 300000 });
  json(res, 200, { token_type: 'Bearer', access_token: accessToken, expires_in: 300, scope: grant.scope });
}

const server = http.createServer(async (req, res) => {
  const url = new URL(req.url, 'http://127.0.0.1');
  const route = `${req.method} ${url.pathname}`;
  if (route === 'POST /token') return token(req, res);
  const accessToken = bearer(req);
  if (!accessToken) return json(res, 401, { error: 'unauthorized' });
  await readBody(req);
  if (route === 'GET /library') return json(res, 200, { products: ['tokyo-1989'] });
  if (route === 'POST /dual-check') {
    const installDir = process.env.HUB_B17_VERIFIED_INSTALL || path.join(here, 'qa-b17-install');
    return json(res, 200, { subject: 'local-demo', tokyo: { installDir,
      standaloneReady: exists(path.join(installDir, 'TOKYO 1989.exe')), brokerReady: exists(path.join(installDir, 'Tokyo1989HubNative.exe')) } });
  }
  if (route === 'POST /installed-b7') return json(res, 200, { subject: 'local-demo', build: 7, states: jellyFiles.map((file) => (exists(file) ? 'ready' : 'missing')) });
  if (route === 'GET /hub/v1/products/jelly-loop/releases/b7/installer') {
    if (!exists(jellyInstaller)) return json(res, 404, { error: 'not_found' });
    res.writeHead(200, { 'Content-Type': 'application/octet-stream', 'Content-Length': fs.statSync(jellyInstaller).size });
    return fs.createReadStream(jellyInstaller).pipe(res);
  }
  if (route === 'POST /logout') { tokens.delete(accessToken); res.writeHead(204); return res.end(); }
  json(res, 404, { error: 'not_found' });
});

// The one authorize request: check it, then call the redirect URI as the browser would.
function authorize(line) {
  let request;
  try { request = new URL(line.trim()); } catch { return; }
  const q = request.searchParams;
  let redirect;
  try { redirect = new URL(q.get('redirect_uri') || ''); } catch { return; }
  if (request.pathname !== '/authorize' || q.get('response_type') !== 'code' || q.get('code_challenge_method') !== 'S256' || !q.get('code_challenge')
      || q.get('client_id') !== 'hub-test' || q.get('scope') !== 'installer:read' || !q.get('state')
      || redirect.protocol !== 'http:' || redirect.hostname !== '127.0.0.1' || redirect.pathname !== '/callback') return;
  const code = random();
  codes.set(code, { challenge: q.get('code_challenge'), clientId: q.get('client_id'), redirectUri: redirect.href, scope: q.get('scope'), used: false });
  redirect.searchParams.set('code', code);
  redirect.searchParams.set('state', q.get('state'));
  http.get(redirect, (res) => res.resume()).on('error', () => {});
}

server.listen(0, '127.0.0.1', () => {
  process.stdout.write(`http://127.0.0.1:${server.address().port}/\n`);
  const input = readline.createInterface({ input: process.stdin });
  input.once('line', (line) => { authorize(line); input.close(); });
});
