// Adds the CSS text in arguments[0] to the page as a <style> element.
var style = document.createElement('style');
style.textContent = arguments[0];
(document.head || document.documentElement).appendChild(style);
