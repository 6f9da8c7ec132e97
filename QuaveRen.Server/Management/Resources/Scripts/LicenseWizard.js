// The licence wizard: show(onCreated) asks for the product key; Next asks the server for the
// activation key of it (GetActivationKey) and asks for the licence key; Finish adds the licence
// (Create) and runs onCreated. The server's refusals show in the status bar.
SideWinder.define('SideWinder.LicenseWizard', SideWinder.Callbackable, {
    initialize: function (dialog) {
        this._dialog = dialog;
    },
    _find: function (selector) {
        return $(this._dialog.get_element()).find(selector);
    },
    _button: function (id) {
        return $('#' + id, $(this._dialog.get_element()).parent());
    },
    _step: function (step) {
        this._current = step;
        this._find('.sw-wizard-step').hide().filter('[data-step=' + step + ']').show();
        this._button('_backButton').toggle(step > 0);
        this._button('_nextButton').toggle(step === 0);
        this._button('_finishButton').toggle(step === 1);
    },
    show: function (onCreated) {
        var self = this;
        this._done = onCreated;
        this._find('input').val('');
        this.notify('', SideWinder.StatusListenerState.None);
        this._dialog.show();
        this._button('_backButton').off('click').on('click', function () { self._step(0); });
        this._button('_nextButton').off('click').on('click', function () { self.onNextButtonClick(); });
        this._step(0);
    },
    onNextButtonClick: function () {
        var self = this;
        this.notify('', SideWinder.StatusListenerState.None);
        this.invoke('GetActivationKey', { productKey: this._find('.sw-product-key').val() }, function (values) {
            self._find('.sw-activation-key').val(values.activationKey || '');
            self._step(1);
        });
    },
    onFinishButtonClick: function () {
        var self = this;
        this.invoke('Create', {
            productKey: this._find('.sw-product-key').val(),
            activationKey: this._find('.sw-activation-key').val(),
            licenseKey: this._find('.sw-license-key').val()
        }, function () {
            self._dialog.close();
            if (self._done) { self._done(); }
        });
    }
});
