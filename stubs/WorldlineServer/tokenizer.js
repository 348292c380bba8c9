// Stands in for Worldline's payment API: its hosted tokenization script. new Tokenizer(url, divId, options); initialize(); submitTokenization().
(function () {
  'use strict';

  var script = document.currentScript;
  var scriptUrl = script && script.src ? new URL(script.src) : new URL(window.location.href);
  var pending = {};
  var nextRequest = 1;

  window.addEventListener('message', function (event) {
    var data = event.data || {};
    var request = pending[data.requestId];
    if (data.type !== 'worldline-standin-result' || !request || event.source !== request.frame.contentWindow) return;
    delete pending[data.requestId];
    request.resolve(data.result);
  });

  function Tokenizer(url, divId, options) {
    url = String(url || '');
    if (!/^https?:\/\//i.test(url)) url = scriptUrl.protocol + '//' + url.replace(/^\/+/, '');
    this.url = url;
    this.divId = divId;
    this.options = options || {};
    this.frame = null;
  }

  // Puts the card entry page in an iframe inside the div; resolves once it has loaded.
  Tokenizer.prototype.initialize = function () {
    var self = this;
    return new Promise(function (resolve, reject) {
      var div = document.getElementById(self.divId);
      if (!div) {
        reject(new Error('No element with id ' + self.divId));
        return;
      }
      var frame = document.createElement('iframe');
      frame.src = self.url;
      frame.title = 'Card details';
      frame.style.border = '0';
      frame.style.width = '100%';
      frame.style.height = '20rem';
      frame.onload = function () { resolve(); };
      frame.onerror = function () { reject(new Error('The card entry page could not be loaded')); };
      div.innerHTML = '';
      div.appendChild(frame);
      self.frame = frame;
    });
  };

  // Asks the card page to send the entered card; resolves to { success, hostedTokenizationId } or { success: false, error }.
  Tokenizer.prototype.submitTokenization = function () {
    var self = this;
    return new Promise(function (resolve) {
      if (!self.frame || !self.frame.contentWindow) {
        resolve({ success: false, error: { message: 'The tokenizer is not initialized' } });
        return;
      }
      var id = nextRequest++;
      pending[id] = { resolve: resolve, frame: self.frame };
      self.frame.contentWindow.postMessage({ type: 'worldline-standin-submit', requestId: id }, new URL(self.url).origin);
    });
  };

  Tokenizer.prototype.destroy = function () {
    if (this.frame && this.frame.parentNode) this.frame.parentNode.removeChild(this.frame);
    this.frame = null;
  };

  window.Tokenizer = Tokenizer;
})();
