// Drives the editor's <video> element for VideoPlayer and reports back what it shows:
// OnMediaReady once a frame can be decoded, OnDisplayedTime with the time of the picture on
// screen (every presented frame while playing, and after each seek), OnPlayState on play/pause.

const attached = new Map();

export function attach(video, dotNetRef) {
    const report = () => dotNetRef.invokeMethodAsync('OnDisplayedTime', video.currentTime);
    const listeners = {
        loadeddata: () => { dotNetRef.invokeMethodAsync('OnMediaReady'); report(); },
        seeked: report,
        play: () => dotNetRef.invokeMethodAsync('OnPlayState', true),
        pause: () => { dotNetRef.invokeMethodAsync('OnPlayState', false); report(); },
        ended: () => dotNetRef.invokeMethodAsync('OnPlayState', false),
    };
    const state = { listeners, active: true };
    if ('requestVideoFrameCallback' in video) {
        const onFrame = (_, metadata) => {
            if (!state.active) return;
            if (!video.paused) dotNetRef.invokeMethodAsync('OnDisplayedTime', metadata.mediaTime);
            video.requestVideoFrameCallback(onFrame);
        };
        video.requestVideoFrameCallback(onFrame);
    } else {
        listeners.timeupdate = report;
    }
    for (const [name, listener] of Object.entries(listeners)) video.addEventListener(name, listener);
    attached.set(video, state);
    if (video.readyState >= 2) listeners.loadeddata();
}

export function detach(video) {
    const state = attached.get(video);
    if (!state) return;
    state.active = false;
    for (const [name, listener] of Object.entries(state.listeners)) video.removeEventListener(name, listener);
    attached.delete(video);
}

export function seek(video, seconds) {
    video.currentTime = seconds;
}

export function play(video) {
    return video.play().catch(() => {});
}

export function pause(video) {
    video.pause();
}

export function setRate(video, rate) {
    video.playbackRate = rate;
}
