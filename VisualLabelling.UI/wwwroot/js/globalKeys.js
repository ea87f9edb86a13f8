// Document-wide keyboard shortcuts for the editor: every key goes to
// EditorPage.OnGlobalKeyJs(key, shift, ctrl), except while the user types in a form field.

let listener = null;

// Keys whose browser default (scrolling, select-all, bookmarking, back navigation) would fight
// the editor's own meaning.
const plainKeys = new Set([' ', 'ArrowLeft', 'ArrowRight', 'Backspace', 'Delete', 'Enter', 'Escape']);
const ctrlKeys = new Set(['z', 'y', 'c', 'v', 'd', 'a']);

function isTyping(target) {
    return target instanceof HTMLElement
        && (target.isContentEditable || ['INPUT', 'SELECT', 'TEXTAREA'].includes(target.tagName));
}

export function init(dotNetRef) {
    dispose();
    listener = e => {
        if (isTyping(e.target)) return;
        const ctrl = e.ctrlKey || e.metaKey;
        if (ctrl ? ctrlKeys.has(e.key.toLowerCase()) : plainKeys.has(e.key)) e.preventDefault();
        dotNetRef.invokeMethodAsync('OnGlobalKeyJs', e.key, e.shiftKey, ctrl);
    };
    document.addEventListener('keydown', listener);
}

export function dispose() {
    if (listener) document.removeEventListener('keydown', listener);
    listener = null;
}
