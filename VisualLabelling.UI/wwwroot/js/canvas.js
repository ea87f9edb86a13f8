// Measurements and pointer capture for the editor's stage and drawing layer.

// The zoom at which the wrapper, at the video's own size, fits inside the stage less the
// padding on each side; 0 while either has no size yet.
export function fitScale(stage, wrapper, padding) {
    const width = wrapper.offsetWidth, height = wrapper.offsetHeight;
    const room = { width: stage.clientWidth - 2 * padding, height: stage.clientHeight - 2 * padding };
    if (!width || !height || room.width <= 0 || room.height <= 0) return 0;
    return Math.min(room.width / width, room.height / height);
}

// The element's layout width in CSS pixels, before any transform.
export function getClientWidth(element) {
    return element ? element.clientWidth : 0;
}

export function capturePointer(element, pointerId) {
    try { element.setPointerCapture(pointerId); } catch { /* the pointer is already gone */ }
}

export function releasePointer(element, pointerId) {
    if (element.hasPointerCapture(pointerId)) element.releasePointerCapture(pointerId);
}
