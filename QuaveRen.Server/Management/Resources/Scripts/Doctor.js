// The diagnostics report: toggleDetails(id) shows or hides the details of one result,
// showAllDetails() shows (or, when all are shown, hides) the details of every result.
SideWinder.define('SideWinder.Doctor', null, {
    toggleDetails: function (id) {
        $(this.get_element()).find('[cid="' + id + '"][type=details]').toggle();
    },
    showAllDetails: function () {
        var details = $(this.get_element()).find('[type=details]');
        details.toggle(details.filter(':hidden').length > 0);
    }
});
