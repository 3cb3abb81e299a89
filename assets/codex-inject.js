(function () {
    if (window.__codexLinkInjected) return;
    window.__codexLinkInjected = true;

    var lastData = null;

    function ensurePanel() {
        var panel = document.getElementById('codexlink-panel');
        if (panel || !document.body) return panel;
        panel = document.createElement('div');
        panel.id = 'codexlink-panel';
        panel.style.cssText = 'position:fixed;right:12px;bottom:12px;z-index:2147483647;max-width:320px;' +
            'padding:8px 10px;border-radius:8px;background:rgba(24,24,27,0.88);color:#f4f4f5;' +
            'font:12px/1.5 system-ui,sans-serif;pointer-events:none;';
        panel.textContent = 'CodexLink 已连接';
        document.body.appendChild(panel);
        return panel;
    }

    function addLine(panel, text) {
        var line = document.createElement('div');
        line.textContent = text;
        panel.appendChild(line);
    }

    function render() {
        var panel = ensurePanel();
        if (!panel || !lastData) return;
        var balance = lastData.balance || {};
        panel.textContent = '';
        if (!balance.loggedIn) {
            addLine(panel, 'CodexLink：未登录');
            return;
        }
        addLine(panel, '余额 ' + (balance.balanceText || '--'));
        (lastData.usage || []).forEach(function (u) {
            addLine(panel, (u.model || '') + ' · ' + (u.totalTokens || 0) + ' tokens · ' + (u.costText || ''));
        });
    }

    window.__codexLinkUpdate = function (data) {
        lastData = data || {};
        render();
    };

    if (document.body) ensurePanel();
    else document.addEventListener('DOMContentLoaded', render);
})();
