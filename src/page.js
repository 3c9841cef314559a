// The mod's page script, put into the game's page by WebPage when PageCalls.Probe finds it
// missing. It keeps an entry of its own rather than leaning on the game's markup, and talks to the
// mod only through the messages PageCommand parses.
(function () {
  if (window.__slunpackall) return;
  var post = function (what) {
    if (window.vuplex) window.vuplex.postMessage('slmod|unpackall|' + what);
  };
  var entry = null;
  var drop = function () {
    if (entry) entry.remove();
    entry = null;
  };
  window.__slunpackall = {
    // why: null for no entry, "" for an enabled one, else the reason it is disabled.
    pickMenu: function (why, label, tip) {
      drop();
      if (why === null) return;
      entry = document.createElement('button');
      entry.textContent = label;
      entry.title = why === '' ? tip : why;
      entry.disabled = why !== '';
      entry.style.cssText = 'position:fixed;left:50%;bottom:12%;transform:translateX(-50%);z-index:2147483647';
      entry.onclick = function () {
        entry.disabled = true;
        post('pickup');
      };
      document.body.appendChild(entry);
    },
    // The pick-up was handled and the menu closed, so the entry goes with it.
    answered: drop,
  };
  post('ready');
})();
