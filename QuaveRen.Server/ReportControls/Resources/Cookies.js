// Cookie helpers the designer's plug-in calls through the page (it keeps its settings in cookies).
function SetCookie(name, value, days) {
    var expires = '';
    if (days) {
        var date = new Date();
        date.setTime(date.getTime() + days * 86400000);
        expires = '; expires=' + date.toUTCString();
    }
    document.cookie = name + '=' + encodeURIComponent(value) + expires + '; path=/';
}

function GetCookie(name) {
    var parts = document.cookie.split(';');
    for (var i = 0; i < parts.length; i++) {
        var part = parts[i].replace(/^\s+/, '');
        if (part.indexOf(name + '=') === 0) return decodeURIComponent(part.substring(name.length + 1));
    }
    return null;
}

function DeleteCookie(name) {
    SetCookie(name, '', -1);
}
