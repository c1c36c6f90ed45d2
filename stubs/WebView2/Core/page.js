// Stand-in for the WebView2 browser: runs one page's inline scripts in Node.js. Standard input
// holds {url, scripts}; the page gets location, history.replaceState, fetch and
// window.chrome.webview.postMessage, and each posted value is printed as one JSON line with the
// page's address at that moment.
'use strict';
const vm = require('vm');
let input = '';
process.stdin.setEncoding('utf8');
process.stdin.on('data', chunk => { input += chunk; });
process.stdin.on('end', () => {
  const page = JSON.parse(input);
  let address = new URL(page.url);
  const location = {
    get href() { return address.href; },
    get origin() { return address.origin; },
    get pathname() { return address.pathname; },
    get search() { return address.search; },
    get hash() { return address.hash; }
  };
  globalThis.location = location;
  globalThis.history = { replaceState(state, title, url) { if (url != null) address = new URL(String(url), address); } };
  globalThis.window = globalThis;
  globalThis.chrome = {
    webview: {
      postMessage(value) {
        process.stdout.write(JSON.stringify({ source: address.href, json: JSON.stringify(value) }) + '\n');
      }
    }
  };
  for (const script of page.scripts) vm.runInThisContext(script, { filename: page.url });
});
