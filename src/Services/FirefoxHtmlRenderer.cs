/*
 * Renders an HTML file into images with a headless Firefox driven through Selenium. The
 * constructor starts the browser on a pool thread, and RenderHtml first makes sure a live session
 * exists, restarting it when the driver no longer answers. A render sizes the window, loads the
 * file, injects the configured CSS, waits for the layout to settle, grows the window to the
 * content height and takes screenshots. When the page has no .page elements it returns one cropped
 * full-page image, else one element screenshot per top-level .page. Every use of the browser runs
 * under one lock, so renders never overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OpenQA.Selenium;
using OpenQA.Selenium.Firefox;
using OpenQA.Selenium.Support.UI;
using Resto.Front.Api.HtmlForge.Services.Abstractions;
using Resto.Front.Api.HtmlForge.Utils;
using SkiaSharp;
using Image = SkiaSharp.SKImage;

namespace Resto.Front.Api.HtmlForge.Services
{
    public class FirefoxHtmlRenderer : IHtmlRenderer, IDisposable
    {
        private static readonly string ApplyStyleScriptText = FileUtils.LoadResource("Resources.JavaScript.ApplyStyle.js");
        private static readonly string GetPageHeightScriptText = FileUtils.LoadResource("Resources.JavaScript.GetPageHeight.js");
        private static readonly string WaitForStableLayoutScriptText = FileUtils.LoadResource("Resources.JavaScript.WaitForStableLayout.js");

        private readonly Config config;
        /// <summary>
        /// Null until StartBrowser finds the Firefox and geckodriver files; QuitBrowser resets only
        /// the browser, and the next start replaces the options and the service.
        /// </summary>
        private FirefoxOptions defaultOptions;
        private FirefoxDriverService driverService;
        private FirefoxDriver browser;
        private readonly object gate = new object();
        /// <summary>
        /// The last window size set. lastHeight lets ResizeViewportToContentHeight skip a resize to
        /// the height the window already has; each render starts it at 2000.
        /// </summary>
        private int lastWidth = 576;
        private int lastHeight = 1024;
        /// <summary>
        /// The limit for the readyState wait and for the async layout script, which also receives
        /// it as 10000 ms.
        /// </summary>
        private readonly TimeSpan loadPageTimeout = TimeSpan.FromSeconds(10);

        public FirefoxHtmlRenderer(Config config, IPluginLog log)
        {
            this.config = config;
            // When the driver can't be created, browser stays null and the next
            // EnsureBrowserRunning call tries to start it again inside the lock.
            Task.Run(StartBrowser).ContinueWith(task =>
                PluginContext.Log.Warn("Failed to start browser: $" + task.Exception?.Flatten().InnerException?.Message),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        public void Dispose()
        {
            QuitBrowser();
        }

        public void EnsureBrowserRunning()
        {
            lock (gate) {
                try
                {
                    // Reading WindowHandles makes a call to the driver, so a dead session throws
                    // here; the value itself is discarded.
                    _ = browser?.WindowHandles;
                }
                catch (Exception exception)
                {
                    PluginContext.Log.Warn("Failed to connect to browser: " + exception.Message + ". Restarting...");
                    QuitBrowser();
                }
                // Covers a quit just above and a background start that failed or found no Firefox;
                // if the background start still holds the lock, this waits for it and finds
                // browser set if it succeeded.
                if (browser == null)
                    StartBrowser();
            }
        }

        public IEnumerable<Image> RenderHtml(int width, int? height, string fileName, string fullScreenshotFileName = null)
        {
            PluginContext.Log.Info($"Rendering page width={width}, height={height}, filename={fileName}");
            EnsureBrowserRunning();
            lock (gate) {
                // The window is 15 px wider than the render width, so 576 gives 591, and it starts
                // 2000 px tall until ResizeViewportToContentHeight fits it to the content.
                lastWidth = width + 15;
                lastHeight = 2000;
                browser.Manage().Window.Size = new Size(lastWidth, lastHeight);

                var uri = new Uri(fileName);
                browser.Navigate().GoToUrl(uri.AbsoluteUri);

                // Fills the placeholders of the configured CSS: for width 576 and height 1200,
                // $width becomes 576px, $height 2000px, $targetHeightOverflow hidden and
                // $targetHeight 1200px, and without a height the last two become visible and auto.
                // $targetHeightOverflow must be replaced before $targetHeight, which is its
                // prefix, or the text would turn into 1200pxOverflow.
                var applyStyleScript = config.ReadCss()
                    .Replace("$width", $"{width}px")
                    .Replace("$height", $"{lastHeight}px")
                    .Replace("$targetHeightOverflow", height.HasValue ? "hidden" : "visible")
                    .Replace("$targetHeight", height.HasValue ? $"{height.Value}px" : "auto");
                // The filled CSS goes to the embedded ApplyStyle script as its argument.
                browser.ExecuteScript(ApplyStyleScriptText, applyStyleScript);
                WaitForStableLayout();
                // The layout must settle before it is measured; 80 px is the reserve below the
                // content and 20000 px the cap on the window height.
                ResizeViewportToContentHeight(width + 15, 80, 20000);

                // Taken once and used both for the optional file and for the single-page crop
                // below.
                var fullScreenshot = browser.GetScreenshot();
                if (!string.IsNullOrWhiteSpace(fullScreenshotFileName))
                {
                    File.WriteAllBytes(fullScreenshotFileName, fullScreenshot.AsByteArray);
                    PluginContext.Log.Info($"Saved full screenshot: \"{fullScreenshotFileName}\"");
                }

                var pages = browser.FindElements(By.CssSelector(".page"));

                if (!pages.Any()) {
                    PluginContext.Log.Info("No .page containers found. Rendering as a single page.");
                    using (var ms = new MemoryStream(fullScreenshot.AsByteArray))
                    using (var img = Image.FromEncodedData(ms))
                    using (var bitmap = SKBitmap.FromImage(img)) {
                        var fullHeight = Convert.ToInt32(browser.ExecuteScript(GetPageHeightScriptText));
                        // The crop height is the content height, limited by the target: content
                        // 1500 with height 1200 gives 1200, and without a height it gives 1500.
                        var targetHeight = height.HasValue ? Math.Min(fullHeight, height.Value) : fullHeight;
                        var cropped = ImageUtils.CropImage(bitmap, width, targetHeight);
                        ValidateWidth(cropped.Width, width, "document");
                        // The using blocks dispose the decoded image and the bitmap; the cropped
                        // image goes to the caller, who owns and disposes it.
                        return new List<Image> { cropped };
                    }
                }

                var topLevelPages = new List<IWebElement>();
                foreach (var page in pages)
                {
                    // closest starts at the parent itself, so a .page with any .page ancestor
                    // counts as nested and gets no image of its own.
                    var isNested = Convert.ToBoolean(browser.ExecuteScript(
                        "return !!(arguments[0].parentElement && arguments[0].parentElement.closest('.page'));",
                        page));
                    if (!isNested)
                        topLevelPages.Add(page);
                }

                var nestedCount = pages.Count - topLevelPages.Count;
                if (nestedCount > 0)
                    PluginContext.Log.Warn($"Found {nestedCount} nested .page element(s). Only top-level .page elements will be rendered.");

                var images = new List<Image>();
                for (var i = 0; i < topLevelPages.Count; i++) {
                    var page = topLevelPages[i];
                    // Skipped pages make the list shorter than the top-level pages, and it can end
                    // up empty; i still numbers the top-level pages in the log.
                    if (page.Size.Width <= 0 || page.Size.Height <= 0) {
                        PluginContext.Log.Warn($"Skipped .page[{i}] because it has zero size (width={page.Size.Width}, height={page.Size.Height}).");
                        continue;
                    }
                    try {
                        browser.ExecuteScript("arguments[0].scrollIntoView({ block: 'center', inline: 'nearest' });", page);
                        using var ms = new MemoryStream(((ITakesScreenshot)page).GetScreenshot().AsByteArray);
                        var img = Image.FromEncodedData(ms);
                        if (img == null) {
                            PluginContext.Log.Warn($"Failed to decode screenshot for .page[{i}].");
                            continue;
                        }

                        // ClipToTargetHeight may return a new image and dispose the old one, so
                        // img is reassigned before any further use.
                        img = ClipToTargetHeight(img, height, $".page[{i}]");
                        ValidateWidth(img.Width, width, $".page[{i}]");
                        images.Add(img);
                    }
                    catch (Exception exception) {
                        PluginContext.Log.Warn($"Skipped .page[{i}] due to screenshot error (displayed={page.Displayed}, width={page.Size.Width}, height={page.Size.Height}): {exception.Message}");
                    }
                }

                PluginContext.Log.Info($"Rendered {images.Count} page image(s) from .page containers.");
                return images;
            }
        }

        private void StartBrowser() {
            lock (gate) {
            // Does nothing when a browser already runs, and returns with browser still null when
            // the Firefox or geckodriver file can't be found.
            if (browser != null) return;
            if (!FileUtils.TryGetFirefoxFileNames(out var firefoxFileName, out var geckodriverFileName)) return;
            defaultOptions = new FirefoxOptions { BinaryLocation = firefoxFileName };
            defaultOptions.AddArgument("--headless");
            defaultOptions.AddArgument("--no-remote");
            defaultOptions.AddArgument("--private");
            // Turns off text antialiasing, so text is drawn without grey edge pixels.
            defaultOptions.SetPreference("gfx.text.disable-aa", true);
            driverService = FirefoxDriverService.CreateDefaultService(geckodriverFileName);
            driverService.HideCommandPromptWindow = true;
            browser = new FirefoxDriver(driverService, defaultOptions);
            var browserVersion = browser.Capabilities.GetCapability("browserVersion")?.ToString();
            var geckodriverVersion = browser.Capabilities.GetCapability("moz:geckodriverVersion")?.ToString();
            var platform = browser.Capabilities.GetCapability("platformName")?.ToString();
            var sessionId = browser.SessionId?.ToString();
            var geckoProcessId = driverService.ProcessId;
            PluginContext.Log.Info("Firefox browser successfully started. " +
                                   $"Browser Version: {browserVersion}{Environment.NewLine}" +
                                   $"Geckodriver Version: {geckodriverVersion}{Environment.NewLine}" +
                                   $"Platform: {platform}{Environment.NewLine}" +
                                   $"Session ID: {sessionId}{Environment.NewLine}" +
                                   $"Geckodriver Process ID: {geckoProcessId}{Environment.NewLine}" +
                                   $"Capabilities:{Environment.NewLine}{browser.Capabilities}");
            // The watchdog gets the geckodriver process id and runs only on Windows and only when
            // the config enables it.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) && config.GeckoDriverWatchdogEnabled) {
                Native.Windows.GeckoDriverMonitor.StartWatchdog(geckoProcessId, config);
            }
            }
        }

        private void QuitBrowser() {
            lock (gate) {
                // Setting browser to null marks the session as gone, so the next
                // EnsureBrowserRunning starts a new one.
                browser?.Quit();
                browser = null;
            }
        }

        private void WaitForStableLayout() {
            // First waits up to 10 s for document.readyState to be complete, then runs the async
            // layout script.
            var wait = new WebDriverWait(browser, loadPageTimeout);
            wait.Until(driver => ((IJavaScriptExecutor)driver).ExecuteScript("return document.readyState").ToString() == "complete");

            browser.Manage().Timeouts().AsynchronousJavaScript = loadPageTimeout;
            // The script must return a map with ok true; any other result, ok false or a timeout
            // throws, and the exception leaves RenderHtml for its caller.
            if (browser.ExecuteAsyncScript(WaitForStableLayoutScriptText, (int)loadPageTimeout.TotalMilliseconds) is not Dictionary<string, object> stabilizationResult) {
                throw new InvalidOperationException("Unexpected result from layout stabilization script.");
            }

            if (!stabilizationResult.TryGetValue("ok", out var ok) || !Convert.ToBoolean(ok)) {
                var error = stabilizationResult.TryGetValue("error", out var errorValue) ? errorValue?.ToString() : "Unknown layout stabilization error.";
                throw new InvalidOperationException($"Layout stabilization failed: {error}");
            }

            // A font warning is only logged, and the render goes on.
            if (stabilizationResult.TryGetValue("fontWarning", out var fontWarning) && !string.IsNullOrWhiteSpace(fontWarning?.ToString())) {
                PluginContext.Log.Warn($"document.fonts warning: {fontWarning}");
            }
        }

        /// <summary>
        /// Sizes the window to content height plus chrome plus reserve, capped: content 1200,
        /// chrome 85 and reserve 80 give 1365, while content 25000 is capped to 20000 with a
        /// warning. Max(1, …) keeps a content height of 0 from giving a window with no room for
        /// content.
        /// </summary>
        private void ResizeViewportToContentHeight(int windowWidth, int reserve, int maxWindowHeight) {
            var contentHeight = GetContentHeight();
            var chromeHeight = GetWindowChromeHeight();
            var desiredWindowHeight = Math.Max(1, contentHeight) + chromeHeight + reserve;
            var cappedWindowHeight = Math.Min(desiredWindowHeight, maxWindowHeight);
            if (desiredWindowHeight > maxWindowHeight) {
                PluginContext.Log.Warn($"Requested window height {desiredWindowHeight} exceeds max {maxWindowHeight}. " +
                                       $"Using capped value {cappedWindowHeight}. Some content may require element-level screenshots.");
            }

            // No resize and no second wait when the window already has that height.
            if (lastHeight == cappedWindowHeight)
                return;

            browser.Manage().Window.Size = new Size(windowWidth, cappedWindowHeight);
            lastHeight = cappedWindowHeight;
            WaitForStableLayout();

            // The new viewport can change the layout, so the height is measured again and set once
            // more when it is off by more than 2 px, for example 1375 against 1365.
            contentHeight = GetContentHeight();
            chromeHeight = GetWindowChromeHeight();
            var correctedHeight = Math.Min(Math.Max(1, contentHeight) + chromeHeight + reserve, maxWindowHeight);
            if (Math.Abs(correctedHeight - lastHeight) > 2) {
                browser.Manage().Window.Size = new Size(windowWidth, correctedHeight);
                lastHeight = correctedHeight;
                WaitForStableLayout();
            }

            PluginContext.Log.Info($"Viewport resized to content height: content={contentHeight}, " +
                                   $"chrome={chromeHeight}, reserve={reserve}, windowHeight={lastHeight}.");
        }

        private int GetContentHeight() {
            return Convert.ToInt32(browser.ExecuteScript(GetPageHeightScriptText));
        }

        private int GetWindowChromeHeight() {
            // Outer minus inner window height is the space the browser's own frame takes; missing
            // values count as 0, and a negative difference gives 0.
            return Convert.ToInt32(browser.ExecuteScript(
                "return Math.max(0, (window.outerHeight || 0) - (window.innerHeight || 0));"));
        }

        /// <summary>
        /// Returns the image itself when there is no target height or the image already fits.
        /// Otherwise it returns a cropped image of the target height and full width and disposes
        /// the input, so callers must drop their old reference.
        /// </summary>
        private static Image ClipToTargetHeight(Image image, int? targetHeight, string sourceName) {
            if (!targetHeight.HasValue || image.Height <= targetHeight.Value)
                return image;

            using (var bitmap = SKBitmap.FromImage(image)) {
                var clipped = ImageUtils.CropImage(bitmap, image.Width, targetHeight.Value);
                image.Dispose();
                PluginContext.Log.Info($"Clipped {sourceName} to target height {targetHeight.Value}.");
                return clipped;
            }
        }

        /// <summary>
        /// A mismatch is only logged, and the image is kept.
        /// </summary>
        private static void ValidateWidth(int actualWidth, int expectedWidth, string sourceName) {
            if (actualWidth != expectedWidth) {
                PluginContext.Log.Warn($"Rendered image width mismatch for {sourceName}: expected {expectedWidth}, got {actualWidth}.");
            }
        }
    }
}
