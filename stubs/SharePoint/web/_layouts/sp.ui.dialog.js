/* Stand-in for SharePoint 2010's SP.UI.Dialog.js (see README): the members the project's scripts
 * call. A modal dialog is an iframe over the page under a bar with its title and a close button
 * (cancel); the page inside closes it through window.frameElement.commitPopup(value) or
 * cancelPopUp(). The wait screen covers the page until
 * it is left (the project shows it before a postback). */
var SP = window.SP || {};
SP.UI = SP.UI || {};
SP.UI.DialogResult = { invalid: -1, cancel: 0, OK: 1 };
SP.UI.ModalDialog = (function () {
    function cover(inner) {
        var div = document.createElement('div');
        div.className = 'ms-dlgOverlay';
        div.style.cssText = 'position:fixed;left:0;top:0;right:0;bottom:0;background:rgba(0,0,0,0.3);z-index:1000';
        div.appendChild(inner);
        document.body.appendChild(div);
        return div;
    }
    function showModalDialog(options) {
        var frame = document.createElement('iframe');
        frame.className = 'ms-dlgFrame';
        frame.style.cssText = 'display:block;width:' + (options.width || 640) + 'px;height:' + (options.height || 480) + 'px;background:#fff;border:1px solid #888';
        var box = document.createElement('div');
        box.style.cssText = 'margin:40px auto;width:' + (options.width || 640) + 'px;background:#fff';
        box.innerHTML = '<div class="ms-dlgTitle"><b></b> <button type="button" class="ms-dlgCloseBtn" style="float:right">&times;</button></div>';
        box.firstChild.firstChild.textContent = options.title || '';
        box.firstChild.lastChild.onclick = function () { frame.cancelPopUp(); };
        box.appendChild(frame);
        var overlay = cover(box);
        function done(result, value) {
            document.body.removeChild(overlay);
            if (options.dialogReturnValueCallback) options.dialogReturnValueCallback(result, value);
        }
        frame.commitPopup = function (value) { done(SP.UI.DialogResult.OK, value); };
        frame.cancelPopUp = function () { done(SP.UI.DialogResult.cancel); };
        frame.src = options.url;
    }
    function showWaitScreenWithNoClose(title, message) {
        var box = document.createElement('div');
        box.className = 'ms-dlgWaitScreen';
        box.style.cssText = 'margin:120px auto;width:320px;padding:16px;background:#fff;border:1px solid #888';
        box.innerHTML = '<b></b><p></p>';
        box.firstChild.textContent = title || '';
        box.lastChild.textContent = message || '';
        cover(box);
    }
    return { showModalDialog: showModalDialog, showWaitScreenWithNoClose: showWaitScreenWithNoClose };
})();
