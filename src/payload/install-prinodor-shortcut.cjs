// Makes the PrinoDor desktop icon: an Internet Shortcut to the "Play PrinoDor.vbs" beside this file,
// which needs neither PowerShell nor COM.
'use strict';
const fs = require('fs');
const os = require('os');
const path = require('path');
const { pathToFileURL } = require('url');

const desktop = path.join(os.homedir(), 'Desktop');
fs.mkdirSync(desktop, { recursive: true });
const target = pathToFileURL(path.join(__dirname, 'Play PrinoDor.vbs')).href;
fs.writeFileSync(path.join(desktop, 'PrinoDor.url'), '[InternetShortcut]\r\nURL=' + target + '\r\n');
