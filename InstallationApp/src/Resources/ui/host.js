// 页面与宿主 InstallationApp 之间的消息。
// 页面发给宿主：window.chrome.webview.postMessage(对象)。
// 宿主发给页面：PostWebMessageAsJson 经 window.chrome.webview 的 message 事件到达，
// ExecuteScriptAsync 中的 window.postMessage 经 window 的 message 事件到达。
var host = {
    post: function (message) {
        window.chrome.webview.postMessage(message);
    },

    track: function (label, params) {
        host.post({ action: 'track', data: { category: 'install', action: 'click', label: label, params: params || {} } });
    },

    listen: function (handler) {
        window.chrome.webview.addEventListener('message', function (e) { handler(e.data); });
        window.addEventListener('message', function (e) { handler(e.data); });
    },

    // 标题栏：按下鼠标拖动窗口，最小化与关闭按钮
    titleBar: function (onClose) {
        document.getElementById('title').addEventListener('mousedown', function (e) {
            if (e.target.tagName !== 'BUTTON') host.post({ action: 'drag' });
        });
        document.getElementById('minimize').onclick = function () { host.post({ action: 'minimize' }); };
        document.getElementById('close').onclick = function () {
            if (onClose) onClose();
            host.post({ action: 'close' });
        };
    },

    // 进度消息：{type:'progress', percent, msg}
    showProgress: function (message) {
        if (message.percent >= 0 && message.percent <= 100) {
            document.getElementById('bar').style.width = message.percent + '%';
        }
        if (message.msg) document.getElementById('status').textContent = message.msg;
    },

    // 卸载：显示进度与错误，完成时把退出码告诉宿主，由宿主打开完成或失败页
    followUninstall: function () {
        host.listen(function (message) {
            if (message.type === 'progress') {
                host.showProgress(message);
            } else if (message.type === 'error') {
                document.getElementById('error').textContent = message.message;
            } else if (message.type === 'done') {
                host.post({ action: 'uninstall-complete', payload: { exitCode: message.exitCode } });
            }
        });
    }
};
