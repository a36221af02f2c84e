// Stand-in for the real 辣椒聊 panel, which is a separate program: only what the launcher and its
// app window use of it. It listens on 127.0.0.1:18090, writes its link to panel-token.txt in its
// working directory once it listens, and shows a small page to requests that carry the token.
import { createServer } from 'node:http';
import { randomBytes } from 'node:crypto';
import { writeFileSync } from 'node:fs';
import { join } from 'node:path';

const PORT = 18090;
// A new token each start, so a link written by an earlier run opens nothing.
const token = randomBytes(16).toString('hex');
const link = `http://127.0.0.1:${PORT}/?token=${token}`;

const server = createServer((req, res) => {
  const url = new URL(req.url, link);
  if (url.searchParams.get('token') !== token) {
    res.writeHead(403, { 'Content-Type': 'text/plain; charset=utf-8' });
    res.end('403');
    return;
  }
  res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
  // The launcher knows its own windows by 辣椒聊 in the title.
  res.end('<!doctype html><meta charset="utf-8"><title>辣椒聊外挂 控制台</title><h1>辣椒聊外挂 控制台</h1>');
});

// The link is written only after listening, so the launcher never reads a link that doesn't answer yet.
server.listen(PORT, '127.0.0.1', () => writeFileSync(join(process.cwd(), 'panel-token.txt'), link));
