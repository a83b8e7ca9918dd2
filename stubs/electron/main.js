// Stands in for Electron's main process (ElectronNET 13.5.1's main.js), which cannot be installed here.
// It starts the program as Electron does, answers the calls the program makes over ElectronNET's socket
// bridge (window creation, the folder dialog, App.Exit) and can send the window's request-close.
//
// usage: node main.js PROGRAM WEB_PORT   (PROGRAM: the built executable, src/bin/Debug/net10.0/belvirex-client)
// - The folder dialog answers with the folder written in the file $ELECTRON_DIALOG_FILE
//   (default: stubs/records/dialog-folder); a missing or empty file is a cancelled dialog.
// - request-close, as a window close would send it: a line "close" on standard input, or SIGUSR2.
const http = require('http');
const path = require('path');
const fs = require('fs');
const { spawn } = require('child_process');

const [programPath, webPort] = process.argv.slice(2);
if (!programPath || !webPort) {
    console.error('usage: node main.js PROGRAM WEB_PORT');
    process.exit(2);
}
const dialogFile = process.env.ELECTRON_DIALOG_FILE || path.join(__dirname, '..', 'records', 'dialog-folder');
const log = text => console.log(`[electron] ${text}`);

const server = http.createServer();
// socket.io 2 drops a program whose ping is 20 s late, and what either side sends meanwhile is lost;
// a program busy starting up or building plug-ins on a loaded machine can be that slow.
const io = require('socket.io')(server, { pingTimeout: 60000 });
let program = null;
let bridge = null;

io.on('connection', socket => {
    bridge = socket;
    log('program connected');
    socket.on('registerIpcMainChannel', channel => log(`ipcMain channel: ${channel}`));
    socket.on('createBrowserWindow', (options, url) => {
        const address = url || `http://localhost:${webPort}`;
        log(`window created, open it in a browser: ${address}`);
        socket.emit('BrowserWindowCreated', 1);
    });
    socket.on('showOpenDialog', (window, options, guid) => {
        const folder = fs.existsSync(dialogFile) ? fs.readFileSync(dialogFile, 'utf8').trim() : '';
        log(`folder dialog ${JSON.stringify(options)} -> ${folder || '(cancelled)'}`);
        socket.emit('showOpenDialogComplete' + guid, folder ? [encodeURIComponent(folder)] : []);
    });
    socket.on('appExit', code => {
        log(`App.Exit(${code})`);
        end(code);
    });
});

function requestClose() {
    if (!bridge) return log('request-close: the program is not connected yet');
    log('request-close');
    bridge.emit('request-close', [null, null]);
}

function end(code) {
    if (program && program.exitCode === null) program.kill();
    process.exit(code || 0);
}

server.listen(0, '127.0.0.1', () => {
    const socketPort = server.address().port;
    program = spawn(path.resolve(programPath), [`/electronPort=${socketPort}`, `/electronWebPort=${webPort}`],
        { cwd: path.dirname(path.resolve(programPath)), stdio: ['ignore', 'inherit', 'inherit'] });
    program.on('exit', code => {
        log(`program ended (${code})`);
        process.exit(code || 0);
    });
});

process.on('SIGUSR2', requestClose);
process.on('SIGINT', () => end(130));
process.on('SIGTERM', () => end(143));
require('readline').createInterface({ input: process.stdin }).on('line', line => {
    if (line.trim() === 'close') requestClose();
});
