// The client component of the ReportList control: it lists the reports of the report service
// (SelectReports) with the control's templates and opens a report rendered in the chosen format
// (RenderReport, then GetRequestStatus until the result is ready). The templates are the hidden
// elements the control renders: "_list", "_noReports", "_progress", "_error", "_complete" hold
// markup, "_header", "_item", "_lastItem", ... hold markup as the value of hidden inputs, where
// the tokens below stand for the report's values.
Type.registerNamespace('QuaveRen.Server.Designer.Controls');

QuaveRen.Server.Designer.Controls.ReportList = function (element) {
    QuaveRen.Server.Designer.Controls.ReportList.initializeBase(this, [element]);
    this._reportServicePath = null;
    this._timeout = 0;
    this._filter = null;
    this._sorting = null;
    this._ddrRenderExtensions = [];
    this._arRenderExtensions = [];
    this._dateTimeFormat = null;
    this._resourceHandler = 'cache';
    this._reports = [];
};

QuaveRen.Server.Designer.Controls.ReportList.Tokens = {
    Name: 'DCB709D057A646B5B3C4999A5A48B3DC',
    ReportName: '797438C8B2984700A208C7BDE987517C',
    Category: '2A6F22CD5A3A4D0584F262C4484E19D0',
    CreatedBy: 'FC6AB00A94D844E3A74508FAAAAF7574',
    LastModifiedBy: '166617FCC1B346E589381D2CFDC868BC',
    CreatedOn: '1564EFB21A0F45DE85AC2EFFAE5A89B6',
    LastModifiedOn: 'F8A8755986CF420EBE39CFD09441FB12',
    Path: 'AE57329BB9474B8192798A544BBBCAB6',
    TotalDDRRuntimePages: '797FEA8817E4455F95046461B10DBDF9',
    TotalARRuntimePages: '99FA2651468748BEB0F9137C81D71D0D',
    HasParameters: 'AA1CB9A5C5664D839DD21E6BA8AC7286',
    ActionValue: 'F768BE0843AC4241BD8E9CA5D9D666E8',
    ActionText: 'BE12AE8E632A46D98B2914CB18D70038'
};

QuaveRen.Server.Designer.Controls.ReportList.prototype = {
    get_reportServicePath: function () { return this._reportServicePath; },
    set_reportServicePath: function (value) { this._reportServicePath = value; },
    get_timeout: function () { return this._timeout; },
    set_timeout: function (value) { this._timeout = value; },
    get_filter: function () { return this._filter; },
    set_filter: function (value) { this._filter = value; },
    get_sorting: function () { return this._sorting; },
    set_sorting: function (value) { this._sorting = value; },
    get_ddrRenderExtensions: function () { return this._ddrRenderExtensions; },
    set_ddrRenderExtensions: function (value) { this._ddrRenderExtensions = value || []; },
    get_arRenderExtensions: function () { return this._arRenderExtensions; },
    set_arRenderExtensions: function (value) { this._arRenderExtensions = value || []; },
    get_dateTimeFormat: function () { return this._dateTimeFormat; },
    set_dateTimeFormat: function (value) { this._dateTimeFormat = value; },
    get_resourceHandler: function () { return this._resourceHandler; },
    set_resourceHandler: function (value) { this._resourceHandler = value; },

    add_dataBound: function (handler) { this.get_events().addHandler('dataBound', handler); },
    remove_dataBound: function (handler) { this.get_events().removeHandler('dataBound', handler); },
    add_error: function (handler) { this.get_events().addHandler('error', handler); },
    remove_error: function (handler) { this.get_events().removeHandler('error', handler); },
    add_render: function (handler) { this.get_events().addHandler('render', handler); },
    remove_render: function (handler) { this.get_events().removeHandler('render', handler); },
    add_renderComplete: function (handler) { this.get_events().addHandler('renderComplete', handler); },
    remove_renderComplete: function (handler) { this.get_events().removeHandler('renderComplete', handler); },

    initialize: function () {
        QuaveRen.Server.Designer.Controls.ReportList.callBaseMethod(this, 'initialize');
        this._status = document.createElement('div');
        this._content = document.createElement('div');
        this.get_element().appendChild(this._status);
        this.get_element().appendChild(this._content);
        this.refresh();
    },

    /// Loads the list of reports again.
    refresh: function () {
        this._showStatus('_progress');
        var query = { FilterBy: this._filter, OrderBy: this._sorting };
        this._invoke('SelectReports', { securityToken: null, query: query }, Function.createDelegate(this, this._onReports));
    },

    /// Renders the report in the format of the extension and opens the result in a new window.
    render: function (report, extension) {
        this._raise('render', { report: report, extension: extension });
        this._showStatus('_progress');
        var description = { Id: report.Id, Name: report.Name, ReportType: report.ReportType };
        var options = { Extension: extension, ReportId: report.Id, Name: report.Name, ReportType: report.ReportType };
        this._invoke('RenderReport', { securityToken: null, description: description, options: options },
            Function.createDelegate(this, function (result) { this._onRequest(result, report); }));
    },

    _onReports: function (reports) {
        this._reports = reports || [];
        var items = $(this._content);
        if (this._reports.length === 0) {
            items.html($('#_noReports').html());
        } else {
            var html = $('#_header').val() || '';
            for (var i = 0; i < this._reports.length; i++)
                html += this._itemHtml(this._reports[i], i);
            html += $('#_footer').val() || '';
            items.html(html);
            var self = this;
            items.find('.reportActions').each(function (index, cell) {
                self._addActions(cell, self._reports[index]);
            });
        }
        this._showStatus('_complete');
        this._raise('dataBound', { reports: this._reports });
    },

    _itemHtml: function (report, index) {
        var last = index === this._reports.length - 1;
        var template = (index === 0 && $('#_firstItem').val()) ||
            (last && $('#_lastItem').val()) ||
            (index % 2 === 1 && $('#_alternateItem').val()) ||
            $('#_item').val() || '';
        var separator = index > 0 ? ($('#_separator').val() || '') : '';
        var tokens = QuaveRen.Server.Designer.Controls.ReportList.Tokens;
        var values = {
            Name: report.Name, ReportName: report.Name, Category: '', CreatedBy: report.CreatedBy,
            LastModifiedBy: report.ModifiedBy, CreatedOn: this._formatDate(report.CreationDate),
            LastModifiedOn: this._formatDate(report.ModifiedDate), Path: report.Id,
            TotalDDRRuntimePages: '', TotalARRuntimePages: '', HasParameters: report.IsParametrized ? 'true' : 'false'
        };
        for (var name in values)
            template = template.split(tokens[name]).join(this._encode(values[name]));
        return separator + template;
    },

    _addActions: function (cell, report) {
        // Section and code-based reports (types 2 and 4) render with the AR extensions.
        var extensions = report.ReportType === 2 || report.ReportType === 4 ? this._arRenderExtensions : this._ddrRenderExtensions;
        var tokens = QuaveRen.Server.Designer.Controls.ReportList.Tokens;
        var html = '';
        for (var i = 0; i < extensions.length; i++) {
            html += ($('#_action').val() || '').split(tokens.ActionValue).join(this._encode(extensions[i]))
                .split(tokens.ActionText).join(this._encode(extensions[i]));
        }
        $(cell).html(html);
        var self = this;
        $(cell).find('.reportAction').each(function (index, link) {
            $(link).bind('click', function () {
                self.render(report, extensions[index]);
                return false;
            });
        });
    },

    _onRequest: function (result, report) {
        if (result.Error) {
            this._onError(result.Error.Description || result.Error.Name);
            return;
        }
        var info = result.Info;
        if (info.State === 0 || info.State === 1) {
            // Pending or running: ask again in a second.
            var self = this;
            window.setTimeout(function () {
                self._invoke('GetRequestStatus', { securityToken: null, requestId: info.RequestId },
                    function (next) { self._onRequest(next, report); });
            }, 1000);
            return;
        }
        if (info.State !== 3) {
            this._onError(info.Exception ? info.Exception.Message : 'The report was not rendered.');
            return;
        }
        this._showStatus('_complete');
        var url = this._resourceHandler + info.PrimaryUrl;
        this._raise('renderComplete', { report: report, url: url });
        window.open(url, '_blank');
    },

    _onError: function (message) {
        this._showStatus('_error');
        $(this._status).find('.reportListErrorText').html(this._encode(message));
        this._raise('error', { message: message });
    },

    _invoke: function (method, parameters, onSuccess) {
        var self = this;
        // A parameter left out of the query string reaches the service as null (Mono's script
        // endpoints read a written "null" as the text "null").
        for (var name in parameters)
            if (parameters[name] === null) delete parameters[name];
        // GET: the service reads the parameters of these operations from the query string.
        Sys.Net.WebServiceProxy.invoke(this._reportServicePath, method, true, parameters,
            function (result) { onSuccess(result && result.d !== undefined ? result.d : result); },
            function (error) { self._onError(error && error.get_message ? error.get_message() : String(error)); },
            null, this._timeout > 0 ? this._timeout * 1000 : 0);
    },

    _showStatus: function (template) {
        $(this._status).html($('#' + template).html());
    },

    _raise: function (name, args) {
        var handler = this.get_events().getHandler(name);
        if (handler) handler(this, args);
    },

    _formatDate: function (value) {
        if (typeof value === 'string') {
            var match = /\/Date\((-?\d+)/.exec(value);
            value = match ? new Date(parseInt(match[1], 10)) : value;
        }
        if (!(value instanceof Date)) return value || '';
        return this._dateTimeFormat && value.localeFormat ? value.localeFormat(this._dateTimeFormat) : value.toLocaleString();
    },

    _encode: function (value) {
        return String(value === null || value === undefined ? '' : value)
            .replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/"/g, '&quot;');
    }
};

QuaveRen.Server.Designer.Controls.ReportList.registerClass('QuaveRen.Server.Designer.Controls.ReportList', Sys.UI.Control);

if (typeof (Sys) !== 'undefined') Sys.Application.notifyScriptLoaded();
