// Setup driver: installs the package's files as the PrinoDor launcher and makes the desktop icon.
// Each line it prints is one JSON object that the setup window reads: "message" for progress,
// "error" for what failed, with a non-zero exit code.
'use strict';
const fs = require('fs');
const path = require('path');
const childProcess = require('child_process');

// The setup runs this from PrinoDorConnector/setup/<guid>, and the launcher belongs beside setup/.
const launcher = path.join(__dirname, '..', '..', 'launcher');

function report(key, text) { console.log(JSON.stringify({ [key]: text })); }

let step = 'Installing the launcher';
try {
    report('message', step + '...');
    fs.mkdirSync(launcher, { recursive: true });
    for (const name of fs.readdirSync(__dirname)) { fs.copyFileSync(path.join(__dirname, name), path.join(launcher, name)); }
    step = 'Creating the desktop icon';
    report('message', step + '...');
    childProcess.execFileSync(process.execPath, [path.join(launcher, 'install-prinodor-shortcut.cjs')]);
} catch (error) {
    report('error', step + ' failed: ' + error.message);
    // Setting the exit code instead of exiting lets the error line reach the setup first.
    process.exitCode = 1;
}
