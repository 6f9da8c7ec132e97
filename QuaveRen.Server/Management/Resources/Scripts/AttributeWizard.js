// Adds an attribute to an entity in two steps: its name, description and the way its value is
// found (a column of the entity's table, an attribute of a related entity, or an SQL
// expression), then the page of that way. show(entityId, attributeId, done) opens it; Finish
// creates the attribute through the page and calls done().
SideWinder.define('SideWinder.AttributeWizard', null, {
    initialize: function (dialog, attributeSelector, columnSelector, expressionEditor) {
        var wizard = this;
        this._dialog = dialog;
        this._pages = { column: columnSelector, related: attributeSelector, expression: expressionEditor };
        $(function () { wizard._bind(); });
    },
    _root: function () { return $(this._dialog.get_element()); },
    _find: function (cid) { return this._root().find('[cid=' + cid + ']'); },
    _button: function (id) { return $('#' + id).length ? $('#' + id) : $('.ui-dialog-buttonpane button#' + id); },
    _bind: function () {
        var wizard = this;
        $(document).on('click', '#_backButton', function () { if (wizard._open) { wizard._step(0); } });
        $(document).on('click', '#_nextButton', function () { if (wizard._open) { wizard._next(); } });
    },
    _way: function () {
        return this._find('way').filter(':checked').val() || 'column';
    },
    _step: function (index) {
        this._index = index;
        this._find('step0').toggle(index === 0);
        this._find('step1').toggle(index === 1);
        var way = this._way();
        this._find('page-column').toggle(index === 1 && way === 'column');
        this._find('page-related').toggle(index === 1 && way === 'related');
        this._find('page-expression').toggle(index === 1 && way === 'expression');
        $('#_backButton').prop('disabled', index === 0);
        $('#_nextButton').prop('disabled', index === 1);
        $('#_finishButton').prop('disabled', index === 0);
    },
    show: function (entityId, attributeId, done) {
        var wizard = this;
        this._entityId = entityId;
        this._done = done;
        this._open = true;
        this._find('name').val('');
        this._find('description').val('');
        this.notify('', SideWinder.StatusListenerState.None);
        $(this._dialog.get_element()).one('dialogclose', function () { wizard._open = false; });
        this._dialog.show();
        this._step(0);
    },
    _next: function () {
        if (!$.trim(this._find('name').val())) {
            return this.notify('The name of the attribute is required.', SideWinder.StatusListenerState.Error);
        }
        this.notify('', SideWinder.StatusListenerState.None);
        var way = this._way();
        if (way === 'expression') {
            this._pages.expression.setEntity(this._entityId);
        } else {
            this._pages[way].show(this._entityId);
        }
        this._step(1);
    },
    onFinishButtonClick: function () {
        var wizard = this;
        var page = this._pages[this._way()];
        var name = $.trim(this._find('name').val());
        var description = this._find('description').val();
        var done = function () {
            wizard._dialog.close();
            if (wizard._done) {
                wizard._done();
            }
        };
        var fail = function (message) { wizard.notify(message, SideWinder.StatusListenerState.Error); };
        if (this._way() === 'related') {
            if (!page.getSelection()) {
                return fail('Select an attribute.');
            }
            page.create(name, description, done, fail);
        } else {
            page.commit(name, description, done, fail);
        }
    }
});
