// The pages' one shared script: the talk with the host through chrome.webview, and a few
// drawing helpers. Every text on the pages comes from the host; none is written here.
(function () {
    'use strict';

    var web = window.chrome && window.chrome.webview;
    var waiting = {};
    var handlers = {};
    var next = 0;
    var asString = false;

    // Host messages are {event, data} or a reply {id, ok, data, ...}. The shell and the wizard
    // get JSON, the panel gets strings.
    function take(e) {
        var m = e.data;
        if (typeof m === 'string') {
            try { m = JSON.parse(m); } catch (x) { return; }
        }
        if (!m || typeof m !== 'object') return;
        if (m.event) {
            (handlers[m.event] || []).forEach(function (fn) { fn(m.data); });
            return;
        }
        var done = m.id != null && waiting[m.id];
        if (!done) return;
        delete waiting[m.id];
        done(m);
    }

    if (web) web.addEventListener('message', take);

    // Sends the envelope {id, verb, payload}; the promise settles with the reply of the same id.
    function ask(verb, payload) {
        var id = 'm' + (++next);
        var msg = { id: id, verb: verb, payload: payload || {} };
        return new Promise(function (resolve) {
            waiting[id] = resolve;
            if (web) web.postMessage(asString ? JSON.stringify(msg) : msg);
        });
    }

    function on(event, fn) {
        (handlers[event] = handlers[event] || []).push(fn);
    }

    function add(node, kid) {
        if (kid == null || kid === false || kid === '') return;
        if (Array.isArray(kid)) { kid.forEach(function (k) { add(node, k); }); return; }
        node.appendChild(kid.nodeType ? kid : document.createTextNode(String(kid)));
    }

    // el('button', {cls: 'primary', onclick: fn, 'data-verb': v}, 'label' or nodes)
    function el(tag, props, kids) {
        var n = document.createElement(tag);
        Object.keys(props || {}).forEach(function (k) {
            var v = props[k];
            if (v == null || v === false) return;
            if (k === 'cls') n.className = v;
            else if (k.slice(0, 2) === 'on') n.addEventListener(k.slice(2), v);
            else if (k in n) n[k] = v;
            else n.setAttribute(k, v);
        });
        add(n, kids);
        return n;
    }

    function fill(node, kids) {
        node.replaceChildren();
        add(node, kids);
    }

    // A card line's segments: values stand apart from the text around them.
    function segments(l) {
        return (l.segments || []).map(function (s) {
            return el(s.kind === 'value' ? 'b' : 'span', {}, s.text);
        });
    }

    function line(l) {
        return el('p', { cls: 'line ' + (l.role || 'body') }, segments(l));
    }

    // A card; onButton(button) is called for a clicked card button.
    function card(c, onButton) {
        return el('div', { cls: 'card ' + (c.state || ''), 'data-card': c.cardId }, [
            (c.lines || []).map(line),
            onButton && (c.buttons || []).length ? el('div', { cls: 'buttons' }, c.buttons.map(function (b) {
                return el('button', {
                    type: 'button', cls: b.style, disabled: b.disabled, 'data-verb': 'cardAction', 'data-button': b.id,
                    onclick: function () { onButton(b); }
                }, b.labelHe);
            })) : null
        ]);
    }

    // A text with {0} in it, as the host's texts carry them.
    function format(text, value) {
        return String(text).replace('{0}', value);
    }

    window.App = {
        ask: ask,
        on: on,
        el: el,
        fill: fill,
        segments: segments,
        line: line,
        card: card,
        format: format,
        // The panel speaks in plain strings: the pane's own JSON, not a JSON message.
        useStrings: function () { asString = true; }
    };
})();
