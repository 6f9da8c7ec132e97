// SideWinder.JpLicenseDialog: a dialog host (see Core.js); its own screen logic is not written yet.
SideWinder.define('SideWinder.JpLicenseDialog', SideWinder.DialogHost, {});
