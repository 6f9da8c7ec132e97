// Forwards the keys typed while the designer's focus element has the focus to the plug-in, which
// takes no tab stop of its own (it calls back into the page through its "onKeyDown" member).
function KeyboardAdapter(pluginId, focusElementId) {
    this.pluginId = pluginId;
    this.focusElementId = focusElementId;
    var self = this;
    var attach = function () {
        var focusElement = document.getElementById(focusElementId);
        if (!focusElement) return;
        focusElement.onkeydown = function (event) {
            event = event || window.event;
            return self.forward(event.keyCode, event.shiftKey, event.ctrlKey, event.altKey);
        };
    };
    if (window.addEventListener) window.addEventListener('load', attach, false);
    else window.attachEvent('onload', attach);
}

KeyboardAdapter.prototype.forward = function (keyCode, shift, ctrl, alt) {
    var plugin = document.getElementById(this.pluginId);
    if (plugin && plugin.onKeyDown) {
        plugin.onKeyDown(keyCode, shift, ctrl, alt);
        return false;
    }
    return true;
};

KeyboardAdapter.prototype.focus = function () {
    var focusElement = document.getElementById(this.focusElementId);
    if (focusElement) focusElement.focus();
};
