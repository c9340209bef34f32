// The watermark banner script that MainForm registers on every document, taken from its
// scriptSource literal and run in jsdom.
const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const { JSDOM } = require('jsdom');

const source = fs.readFileSync(path.join(__dirname, '..', 'src', 'MainForm.cs'), 'utf8');
const literal = source.match(/string scriptSource = @"([\s\S]*?)\n";/)[1];
const scriptSource = literal.replace(/""/g, '"');

async function clickIn(html, ...selectors) {
  const dom = new JSDOM(html, { runScripts: 'outside-only' });
  dom.window.eval(scriptSource);
  const seen = [];
  for (const selector of selectors) {
    dom.window.document.querySelector(selector).click();
    await new Promise((resolve) => setTimeout(resolve, 150));
    const text = (id) => dom.window.document.getElementById(id)?.textContent;
    seen.push({ date: text('injectedTopDate'), name: text('injectedTopName'), phone: text('injectedTopPhone') });
  }
  return { document: dom.window.document, seen, close: () => dom.window.close() };
}

test('a click shows the banner with the button\'s date, name and phone over the video', async () => {
  const page = await clickIn(`
    <div id="videoContainerWrapper"></div>
    <button class="play-protected-video-btn" data-watermark-name="Mona Adel" data-watermark-phone="01012345678" data-date="2026-12-01"><span id="icon">play</span></button>`,
  '#icon');
  const banner = page.document.getElementById('injectedPlayerTopBanner');
  assert.strictEqual(banner.parentElement.id, 'videoContainerWrapper');
  assert.deepStrictEqual(page.seen[0], { date: '2026-12-01', name: 'Mona Adel', phone: '01012345678' });
  page.close();
});

test('the site\'s own playerTop elements are filled and no banner is added', async () => {
  const page = await clickIn(`
    <div id="videoContainerWrapper"><span id="playerTopDate"></span><span id="playerTopStudentName"></span><span id="playerTopStudentPhone"></span></div>
    <button class="play-protected-video-btn" data-watermark-name="Mona Adel" data-watermark-phone="01012345678" data-date="2026-12-01"></button>`,
  'button');
  const text = (id) => page.document.getElementById(id).textContent;
  assert.deepStrictEqual([text('playerTopDate'), text('playerTopStudentName'), text('playerTopStudentPhone')], ['2026-12-01', 'Mona Adel', '01012345678']);
  assert.strictEqual(page.document.getElementById('injectedPlayerTopBanner'), null);
  page.close();
});

test('without data-date the date comes from the row\'s first cell, the card\'s badge, then today', async () => {
  const page = await clickIn(`
    <div class="modal-body"></div>
    <table><tr><td> 2026-11-30 </td><td><button id="row" class="play-protected-video-btn" data-watermark-name="Mona Adel"></button></td></tr></table>
    <div class="card"><span class="badge">2026-10-15</span><button id="card" class="play-protected-video-btn"></button></div>
    <button id="bare" class="play-protected-video-btn"></button>`,
  '#row', '#card', '#bare');
  assert.deepStrictEqual(page.seen.map((s) => s.date), ['2026-11-30', '2026-10-15', new Date().toISOString().slice(0, 10)]);
  page.close();
});
