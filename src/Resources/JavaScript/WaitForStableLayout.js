// Waits for the page's fonts and for its content height to hold over a few animation frames.
// arguments[0] is the timeout in ms; the last argument is the callback of an async script. Calls
// back {ok: true, fontWarning} or, when the time runs out, {ok: false, error}.
var timeoutMs = arguments[0];
var callback = arguments[arguments.length - 1];
var stableFramesNeeded = 3;
var finished = false;
var fontWarning = null;

function finish(result) {
    if (!finished) {
        finished = true;
        callback(result);
    }
}

var timer = setTimeout(function () {
    finish({ ok: false, error: 'Layout did not settle within ' + timeoutMs + ' ms.' });
}, timeoutMs);

var fontsReady = document.fonts ? document.fonts.ready : Promise.resolve();
fontsReady.catch(function (error) {
    fontWarning = String(error);
}).then(function () {
    var lastHeight = -1;
    var stableFrames = 0;
    function check() {
        if (finished) {
            return;
        }
        var height = document.documentElement.scrollHeight;
        stableFrames = height === lastHeight ? stableFrames + 1 : 0;
        lastHeight = height;
        if (stableFrames >= stableFramesNeeded) {
            clearTimeout(timer);
            finish({ ok: true, fontWarning: fontWarning });
        } else {
            requestAnimationFrame(check);
        }
    }
    requestAnimationFrame(check);
});
