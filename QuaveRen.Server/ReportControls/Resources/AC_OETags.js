// Writes the designer's plug-in markup when the browser has the Flash player; otherwise writes the
// player installation markup when the player can be installed, or shows the fallback element.
function HasFlashPlayer() {
    if (navigator.plugins && navigator.plugins['Shockwave Flash']) return true;
    try {
        return !!new ActiveXObject('ShockwaveFlash.ShockwaveFlash');
    } catch (e) {
        return false;
    }
}

function RunFlash(pluginMarkup, installMarkup, fallbackElementId) {
    if (HasFlashPlayer()) {
        document.write(pluginMarkup);
        return;
    }
    var fallback = document.getElementById(fallbackElementId);
    if (fallback) fallback.style.display = 'block';
}
