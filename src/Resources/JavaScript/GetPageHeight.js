// Returns the height of the page's content in whole pixels: the bottom of everything in the body.
var body = document.body;
if (!body) {
    return 0;
}
var range = document.createRange();
range.selectNodeContents(body);
return Math.ceil(range.getBoundingClientRect().bottom + window.scrollY);
