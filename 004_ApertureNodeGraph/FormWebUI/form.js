// Aperture form page. Renders the form tree the host sends and posts the user's edits back.
// Both ways a message is JSON text {action, data, errors}: the host posts it with PostWebMessageAsString,
// the page with window.chrome.webview.postMessage.
(function () {
  'use strict';
  const webview = window.chrome && window.chrome.webview;
  const formRoot = document.querySelector('.form-root');
  const picks = {}, toggled = {};
  let errors = {}, pickCount = 0, lastConsent = null;

  function send(action, data) {
    if (webview) webview.postMessage(JSON.stringify(data === undefined ? { action } : { action, data }));
  }

  function el(tag, props, ...kids) {
    const e = Object.assign(document.createElement(tag), props);
    e.append(...kids.filter(k => k != null));
    return e;
  }

  function button(text, onclick, props) {
    return el('button', Object.assign({ type: 'button', textContent: text, onclick }, props));
  }

  const find = id => document.querySelector('[data-node-id="' + CSS.escape(id) + '"]');
  const setValue = (f, value) => send('set-value', { nodeId: f.nodeId, value });
  const options = p => (p.options || []).map(o => typeof o === 'object' ? o : { value: o, label: o });

  function input(type, value, onchange, props) {
    const e = el('input', Object.assign({ type }, props));
    if (type === 'checkbox') e.checked = !!value; else e.value = value == null ? '' : value;
    e.onchange = () => onchange(e);
    return e;
  }

  // A row of labelled checkboxes; onchange gets the indices now ticked.
  function checks(items, ticked, onchange) {
    const box = el('div', { className: 'checks' });
    const boxes = items.map((text, i) => input('checkbox', (ticked || []).includes(i), () =>
      onchange(boxes.flatMap((b, j) => b.checked ? [j] : []))));
    boxes.forEach((b, i) => box.append(el('label', {}, b, ' ' + items[i])));
    return box;
  }

  // A value that is JSON (an object or a list of records) as nested controls: records as rows, objects as labelled
  // groups, booleans as checkboxes, numbers and text as inputs, a layer record's category as a select of the
  // section's categories. Any edit posts the whole edited JSON text; the control carries that JSON as its data.
  // Null where the value is not such JSON.
  function json(f, p) {
    let data = f.value;
    if (typeof data === 'string' && /^\s*[[{]/.test(data)) try { data = JSON.parse(data); } catch (e) { return null; }
    if (data == null || typeof data !== 'object') return null;
    const post = () => setValue(f, JSON.stringify(data));
    const field = (holder, key) => {
      const v = holder[key], set = x => { holder[key] = x; post(); };
      if (key === 'category' && p.categories) {
        const e = el('select', { name: key }, el('option', { value: '' }),
          ...p.categories.map(c => el('option', { value: c.key, textContent: c.label })));
        e.value = v || '';
        e.onchange = () => set(e.value);
        return e;
      }
      if (v != null && typeof v === 'object') return group(v);
      if (typeof v === 'boolean') return input('checkbox', v, e => set(e.checked), { name: key });
      if (typeof v === 'number') return input('number', v, e => set(Number(e.value)), { name: key, step: 'any' });
      // A field that came as null posts typed true, false or a number as that JSON value, and nothing as null.
      const typed = t => v !== null ? t : (t = t.trim()) === '' ? null : /^(true|false|-?\d+(\.\d+)?([eE][+-]?\d+)?)$/.test(t) ? JSON.parse(t) : t;
      return input('text', v, e => set(typed(e.value)), { name: key });
    };
    const group = obj => Array.isArray(obj)
      ? el('div', { className: 'records' }, ...obj.map((_, i) => el('div', { className: 'record' }, field(obj, i))))
      : el('div', { className: 'group' }, ...Object.keys(obj).map(k => obj[k] != null && typeof obj[k] === 'object'
        ? el('fieldset', {}, el('legend', { textContent: k }), field(obj, k))
        : el('label', {}, k + ' ', field(obj, k))));
    return el('div', { className: 'json', data }, group(data));
  }

  // The image an action answered with: a data URI, alone or after a "seq|" or "name|" prefix, or inside its JSON.
  function image(text) {
    const whole = String(text || ''), rest = whole.slice(whole.indexOf('|') + 1);
    let found = rest.startsWith('data:image/') ? rest : null;
    try { JSON.parse(rest, (k, v) => { if (!found && typeof v === 'string' && v.startsWith('data:image/')) found = v; return v; }); } catch (e) { }
    return found;
  }

  function pick(kind, then) {
    const requestId = 'pick' + (++pickCount);
    picks[requestId] = then;
    send('pick-request', { requestId, kind });
  }

  // The control of each fragment type; null where the fragment is only a container.
  const controls = {
    'core.form.root': () => null,
    'core.form.section': () => null,
    'core.form.text': (f, p) => {
      const e = p.rows > 1 ? el('textarea', { rows: p.rows, value: f.value || '' }) : input('text', f.value);
      e.placeholder = p.placeholder || '';
      if (p.maxLength > 0) e.maxLength = p.maxLength;
      e.onchange = () => setValue(f, e.value);
      return e;
    },
    'core.form.number': (f, p) => input(p.slider ? 'range' : 'number', f.value, e => setValue(f, Number(e.value)),
      { min: p.min ?? '', max: p.max ?? '', step: p.step ?? 'any' }),
    'core.form.boolean': f => input('checkbox', f.value, e => setValue(f, e.checked)),
    'core.form.dropdown': (f, p) => {
      const e = el('select', {}, ...options(p).map(o => el('option', { value: o.value, textContent: o.label })));
      e.value = f.value == null ? '' : f.value;
      e.onchange = () => setValue(f, e.value);
      return e;
    },
    'core.form.color': f => input('color', f.value || '#000000', e => setValue(f, e.value)),
    'core.form.city': f => input('text', f.value, e => send('set-city', { nodeId: f.nodeId, name: e.value })),
    'core.form.folder': f => {
      const e = input('text', f.value, () => setValue(f, e.value));
      return el('div', {}, e, button('Browse…', () => pick('folder', path => { e.value = path; setValue(f, path); })));
    },
    'core.form.date-list': (f, p) => {
      const dates = p.dates || [];
      const post = (list, ticked) => setValue(f, { dates: list.join(','), selectedIndex: ticked[0] || 0, selectedIndices: ticked });
      const text = input('text', dates.join(', '), e => post(e.value.split(',').map(s => s.trim()).filter(s => s), []));
      return el('div', {}, text, checks(dates, p.selectedDateIndices, ticked => post(dates, ticked)));
    },
    'core.form.time-list': (f, p) => {
      const state = { startHour: p.startHour, endHour: p.endHour, intervalMinutes: p.intervalMinutes,
        selectedTimeIndex: p.selectedTimeIndex, selectedTimeIndices: p.selectedTimeIndices || [] };
      if (p.times) state.times = p.times;
      // An hour or interval edit posts no times: the node lets times win over them.
      const update = (key, v) => { state[key] = v; if (key !== 'selectedTimeIndices') delete state.times; setValue(f, state); };
      return el('div', {},
        ...['startHour', 'endHour', 'intervalMinutes'].map(key =>
          el('label', {}, key.replace(/[A-Z].*/, '') + ' ', input('number', state[key], e => update(key, Number(e.value))))),
        checks(p.slots || [], state.selectedTimeIndices, ticked => {
          state.selectedTimeIndex = ticked[0] || 0;
          update('selectedTimeIndices', ticked);
        }));
    },
    'core.form.button': (f, p) => button(p.label || 'Run', () => send('trigger', { nodeId: f.nodeId }), { className: p.buttonStyle || '' }),
    'core.form.output': (f, p) => el('output', { textContent: p.displayText ?? f.value ?? '' }),
    'core.form.banner': (f, p) => el('div', { className: 'banner ' + (p.intent || ''), textContent: p.message ?? f.value ?? '' }),
    other: (f, p) => json(f, p) || (f.value == null ? null
      : el('output', { textContent: typeof f.value === 'object' ? JSON.stringify(f.value) : String(f.value) })),
  };
  controls['core.form.display-mode'] = controls['core.form.segmented'] = controls['shadow.form.jurisdiction'] = controls['core.form.dropdown'];

  function build(f) {
    const p = f.params || {}, meta = f.meta || {};
    const section = f.role === 'section';
    const box = el(section ? 'details' : 'div', { className: 'frag ' + f.typeId.replace('core.form.', ''), hidden: meta.visible === false });
    box.dataset.nodeId = f.nodeId;
    box.fragment = f;
    if (section) { box.open = !p.collapsed; box.append(el('summary', { textContent: p.label || '' })); }
    else if (p.label && f.role !== 'action') box.append(el('label', { textContent: p.label }));
    const make = controls[f.typeId] || (f.role === 'action' ? controls['core.form.button'] : controls.other);
    const control = make(f, p);
    if (control) box.append(control);
    if (p.helpText) box.append(el('small', { textContent: p.helpText }));
    // Each press of an action button switches its "on" (1, then 0), kept across rebuilds of the box.
    (f.actions || []).forEach(a => box.append(button(a.label, () => {
      const key = f.nodeId + ' ' + a.id, on = toggled[key] = 1 - (toggled[key] || 0);
      send('formAction', { nodeId: f.nodeId, actionId: a.id, args: Object.assign({}, control && control.data, { on }) });
    }, { disabled: !!a.disabled, className: a.style || '' })));
    (f.children || []).forEach(c => box.append(build(c)));
    if (meta.enabled === false) box.querySelectorAll('input, select, textarea, button').forEach(c => { c.disabled = true; });
    return box;
  }

  // A line of text under a fragment's control, one per kind ('error', 'note').
  function note(box, kind, text) {
    let n = box.querySelector(':scope > .' + kind);
    if (!text) { if (n) n.remove(); return; }
    if (!n) box.append(n = el('div', { className: kind }));
    n.replaceChildren(text);
  }

  function showErrors() {
    document.querySelectorAll('[data-node-id]').forEach(box => note(box, 'error', errors[box.dataset.nodeId]));
  }

  function showLicense(d) {
    const box = document.getElementById('license');
    box.hidden = d.canExecute;
    const items = [el('p', { textContent: d.statusText || d.status || '' })];
    if (d.status === 'activating')
      items.push(button('Open sign-in page', () => send('license-activation-reopen')),
        button('Cancel sign-in', () => send('license-activation-cancel')));
    if (d.licenceOk && !d.eulaAccepted)
      items.push(button('Read licence agreement', () => send('license-open-eula')),
        button('Accept licence agreement', () => send('license-accept-eula')));
    if (d.canRecheck) items.push(button('Check again', () => send('license-recheck'), { disabled: !!d.rechecking }));
    const sentence = t => (t || '').replace(/\.$/, '');
    if (d.recheckMessage && sentence(d.recheckMessage) !== sentence(d.statusText)) items.push(el('p', { textContent: d.recheckMessage }));
    box.replaceChildren(...items);
  }

  function showConsent(d) {
    const box = document.getElementById('consent');
    if (d.queueOnly && lastConsent) d = Object.assign(lastConsent, { queueDepth: d.queueDepth });
    lastConsent = d.active ? d : null;
    box.hidden = !d.active;
    if (!d.active) return box.replaceChildren();
    box.replaceChildren(
      el('p', { textContent: (d.toolName || 'A tool') + ' asks to change the graph: ' + (d.summary || '') }),
      el('ul', {}, ...(d.diff || []).map(x => el('li', { textContent: [x.kind, x.label, x.param, x.newValue].filter(v => v != null && v !== '').join(' ') }))),
      d.queueDepth > 0 ? el('p', { textContent: d.queueDepth + ' more waiting' }) : '',
      button('Apply', () => send('consent-apply')),
      button('Reject', () => send('consent-reject')));
  }

  function showProgress(id, running, text, cancel) {
    const box = document.getElementById(id);
    box.hidden = !running;
    box.replaceChildren(...(running ? [text + ' ', button('Cancel', () => send(cancel))] : []));
  }

  const handlers = {
    'tree': m => { formRoot.replaceChildren(build(m.data)); errors = m.errors || {}; showErrors(); },
    'update-fragments': m => {
      m.data.forEach(f => { const old = find(f.nodeId); if (old) old.replaceWith(build(f)); });
      errors = m.errors || {};
      showErrors();
    },
    'node-errors': m => { errors = m.errors || {}; showErrors(); },
    'license': m => showLicense(m.data),
    'consent': m => showConsent(m.data),
    'pulse': m => {
      const cls = 'pulse-' + m.data.kind;
      const boxes = m.data.nodeIds.length ? m.data.nodeIds.map(find) : [...document.querySelectorAll('.' + cls)];
      boxes.forEach(b => b && b.classList.toggle(cls, m.data.on));
    },
    'selection': m => {
      document.querySelectorAll('.selected').forEach(b => b.classList.remove('selected'));
      m.data.nodeIds.forEach(id => { const b = find(id); if (b) b.classList.add('selected'); });
    },
    'pick-result': m => {
      const then = picks[m.data.requestId];
      delete picks[m.data.requestId];
      if (then && m.data.result != null) then(m.data.result);
    },
    'action-result': m => {
      const b = find(m.data.nodeId), uri = m.data.success && image(m.data.feedback);
      if (b) note(b, 'note', uri ? el('img', { src: uri, alt: m.data.actionId }) : m.data.success ? m.data.feedback : m.data.error);
    },
    'live-value': m => {
      const old = find(m.data.nodeId);
      if (old) old.replaceWith(build(Object.assign({}, old.fragment, { value: m.data.valueJson })));
      showErrors();
    },
    'solver-progress': m => showProgress('solver', m.data.isRunning,
      'Solving ' + m.data.completedNodes + '/' + m.data.totalNodes + ' ' + (m.data.currentNodeDisplay || ''), 'cancel-solver'),
    'batch-progress': m => showProgress('batch', m.data.isRunning,
      (m.data.verb || 'Running') + ' ' + m.data.completed + '/' + m.data.total, 'cancel-capture'),
  };

  // Module asset folders the host has made available to the page.
  window.ApertureModules = { active: [], activate(list) { this.active = list || []; } };

  if (webview) {
    webview.addEventListener('message', e => {
      const m = typeof e.data === 'string' ? JSON.parse(e.data) : e.data;
      if (handlers[m.action]) handlers[m.action](m);
    });
  }
  send('ready');
})();
