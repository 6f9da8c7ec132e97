// Copies the script libraries from node_modules to scripts/ (the ScriptsFolder of web.config),
// under the file names AdminMaster adds to every admin page. jQuery UI holds the date picker, tabs,
// tooltip, slider and spinner; jQuery itself holds deferreds and data; browsers hold JSON.
const fs = require('fs');
const path = require('path');
const files = {
  'jquery.js': 'jquery/dist/jquery.js',
  'jquery.ui.js': 'jquery-ui-dist/jquery-ui.js',
  'jquery.ui.css': 'jquery-ui-dist/jquery-ui.css',
  'knockout.js': 'knockout/build/output/knockout-latest.js',
  'jquery.maskedinput.js': 'jquery.maskedinput/src/jquery.maskedinput.js',
  'jquery.ui.timepicker.addon.js': 'jquery-ui-timepicker-addon/dist/jquery-ui-timepicker-addon.js',
  'jquery.editable-select.js': 'jquery-editable-select/dist/jquery-editable-select.js'
};
const target = path.join(__dirname, 'scripts');
fs.mkdirSync(target, { recursive: true });
for (const [name, source] of Object.entries(files)) {
  fs.copyFileSync(path.join(__dirname, 'node_modules', source), path.join(target, name));
}
