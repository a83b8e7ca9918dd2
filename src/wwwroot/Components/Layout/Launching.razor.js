// The loading screen: a field of stars, faded out once start-up has ended.
const container = document.getElementById('starsContainer');
if (container) {
    for (let i = 0; i < 80; i++) {
        const star = document.createElement('div');
        const size = Math.random() * 2 + 1;
        star.style.cssText = `position:absolute;left:${Math.random() * 100}%;top:${Math.random() * 100}%;` +
            `width:${size}px;height:${size}px;border-radius:50%;background:var(--belvirex-star);opacity:${Math.random()}`;
        container.appendChild(star);
    }
}

window.belvirexLaunching = {
    complete() {
        const screen = document.getElementById('loadingScreen');
        if (screen) {
            screen.style.transition = 'opacity .5s';
            screen.style.opacity = '0';
        }
    }
};
