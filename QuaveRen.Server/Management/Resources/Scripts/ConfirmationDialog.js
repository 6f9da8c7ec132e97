// Asks to confirm an action on named items: show(action, entityType, names, onConfirmed) writes
// the question into the dialog; Yes closes it and runs onConfirmed, No only closes it.
SideWinder.define('SideWinder.ConfirmationDialog', SideWinder.DialogHost, {
    show: function (action, entityType, names, onConfirmed) {
        this._done = onConfirmed;
        var hint = $(this._dialog.get_element()).find('.sw-confirmation-dialog-hint span');
        hint.text($.grep([action, entityType, names ? '"' + names + '"' : ''], function (x) { return !!x; }).join(' ') + '?');
        this._dialog.show();
    }
});
