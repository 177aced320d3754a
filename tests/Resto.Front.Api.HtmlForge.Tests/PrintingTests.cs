/*
 * Tests the printing path: html blocks inside a printed XML document become monochrome PNG images,
 * alongside checks of the printable-area arithmetic, the PNG encoder, output file naming and the
 * daily cleanup of old output folders. CreateProcessor builds processors from a Config written by
 * TestHost.LoadConfig and a renderer, mostly StandInHtmlRenderer, while FirefoxHtmlRenderer is
 * used to reach the error path. Output files go into a folder named after today's date under the
 * data folder that TestHost.Reset makes new for each test, so the expected file numbers start at
 * 000000.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Resto.Front.Api.HtmlForge.Services;
using Resto.Front.Api.HtmlForge.Services.Abstractions;
using Resto.Front.Api.HtmlForge.Utils;
using SkiaSharp;
using Xunit;

namespace Resto.Front.Api.HtmlForge.Tests
{
    public class PrintingTests
    {
        /// <summary>
        /// 48 characters a line and 0 lines; at 12 dots a character this gives the 576-dot width
        /// checked below, and 0 lines gives no height.
        /// </summary>
        private static readonly PrinterInfo RollPrinter = new PrinterInfo(48, 0);

        /// <summary>
        /// Uses the same yyyy-MM-dd folder naming that the cleanup test builds for its dated
        /// folders.
        /// </summary>
        private static string TodayOutputDir =>
            Path.Combine(TestHost.DataDir, "Outputs", DateTime.Now.ToString("yyyy-MM-dd"));

        /// <summary>
        /// Joins the parts as HtmlForgePlugin does, behind the licence check that the host's
        /// stand-in always refuses.
        /// </summary>
        private static HtmlProcessor CreateProcessor(Config config, IHtmlRenderer renderer)
        {
            // A PluginLog hands its lines to PluginContext.Log, which is how the recording log
            // from Reset sees them.
            var log = new PluginLog();
            // One orchestrator instance is shared by the transformer and the processor.
            var orchestrator = new HtmlBlockRenderOrchestrator(config, renderer, log);
            var transformer = new HtmlDocumentTransformer(orchestrator, renderer, log);
            return new HtmlProcessor(config, orchestrator, transformer, new PrintableAreaCalculator(log), log);
        }

        /// <summary>
        /// An ordinal sort gives the expected arrays a fixed order, where '-' (0x2D) comes before
        /// '.' (0x2E), so 000000-page1.png precedes 000000.html.
        /// </summary>
        private static string[] OutputFileNames() =>
            Directory.GetFiles(TodayOutputDir).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();

        [Fact]
        public void HtmlInAPrintedDocumentBecomesOneImageAPage()
        {
            TestHost.Reset();
            var processor = CreateProcessor(TestHost.LoadConfig(renderedImageSaveToFile: true), new StandInHtmlRenderer());
            // Two html blocks are separated by np: the first has two page divs, and the second has
            // none, so it is rendered whole.
            var document = XElement.Parse(
                "<doc><f0>Header</f0>" +
                "<html><body><div class=\"page\">First page</div><div class=\"page\">Second page</div></body></html>" +
                "<np />" +
                "<html><body><p>Whole block</p></body></html>" +
                "<f1 align=\"center\">Footer</f1></doc>");

            var result = processor.ProcessDocument(document, RollPrinter);

            // Each page div replaces its html block with an image element of its own, and a block
            // with no page divs gives a single image.
            Assert.Equal(new[] { "f0", "image", "image", "np", "image", "f1" }, result.Elements().Select(element => element.Name.LocalName));
            foreach (var name in new[] { "f0", "np", "f1" })
            {
                // Elements other than html pass through deep-equal, and the align attribute on f1
                // shows that attributes survive.
                Assert.True(XNode.DeepEquals(document.Element(name), result.Element(name)));
            }
            foreach (var image in result.Elements("image"))
            {
                Assert.Equal("clip", (string)image.Attribute("resizeMode"));
                var png = Convert.FromBase64String(image.Value);
                // Offset 24 follows the 8 signature bytes and the IHDR length, type, width and
                // height of 4 bytes each; bytes 24 and 25 are the bit depth and colour type.
                Assert.Equal(new byte[] { 1, 0 }, png.Skip(24).Take(2)); // IHDR: bit depth 1, grayscale
                using (var bitmap = SKBitmap.Decode(png))
                {
                    // 576 is RollPrinter's 48 characters times 12 dots.
                    Assert.Equal(576, bitmap.Width);
                    Assert.Contains(SKColors.Black, bitmap.Pixels);
                }
            }
            // Each block gets a full render, one PNG a page and its HTML, numbered before the
            // dash; the second block has no page divs but still gets a page0 file.
            Assert.Equal(
                new[] { "000000-full.png", "000000-page0.png", "000000-page1.png", "000000.html", "000001-full.png", "000001-page0.png", "000001.html" },
                OutputFileNames());
        }

        [Fact]
        public void WithoutSavingImagesOnlyTheHtmlIsWritten()
        {
            TestHost.Reset();
            var processor = CreateProcessor(TestHost.LoadConfig(renderedImageSaveToFile: false), new StandInHtmlRenderer());

            processor.ProcessDocument(XElement.Parse("<doc><html><body><div class=\"page\">Page</div></body></html></doc>"), RollPrinter);

            // With image saving off, only the HTML source is kept.
            Assert.Equal(new[] { "000000.html" }, OutputFileNames());
        }

        [Fact]
        public void ADocumentWithoutHtmlComesBackAsItWas()
        {
            TestHost.Reset();
            var processor = CreateProcessor(TestHost.LoadConfig(renderedImageSaveToFile: true), new StandInHtmlRenderer());
            var document = XElement.Parse("<doc><f0>Text</f0><np /></doc>");

            // DeepEquals compares content, so the result may be a different object with the same
            // tree.
            Assert.True(XNode.DeepEquals(document, processor.ProcessDocument(document, RollPrinter)));
        }

        [Fact]
        public void AFailedRenderIsLoggedAndTheDocumentPrintsAsItCame()
        {
            var log = TestHost.Reset();
            var config = TestHost.LoadConfig(renderedImageSaveToFile: true);
            var document = XElement.Parse("<doc><html><body>Receipt</body></html></doc>");

            // Firefox runs only on Windows: elsewhere the real renderer throws.
            using (var renderer = new FirefoxHtmlRenderer(config, new PluginLog()))
            {
                // When rendering fails, the very same input object comes back, which Assert.Same
                // checks by reference.
                Assert.Same(document, CreateProcessor(config, renderer).ProcessDocument(document, RollPrinter));
            }

            // StartsWith is used because text follows the error prefix.
            Assert.Contains(log.Lines, line => line.StartsWith("ERROR Failed to render HTML"));
        }

        [Fact]
        public void AreaIsTwelveDotsACharacterAndTwentyFourALine()
        {
            var log = TestHost.Reset();
            var calculator = new PrintableAreaCalculator(new PluginLog());

            // Zero lines gives a null height and logs nothing.
            Assert.Equal((576, (int?)null), calculator.Calculate(RollPrinter));
            Assert.Empty(log.Lines);
            // A width of 0 characters is warned about yet still yields 576 dots, the same as 48
            // characters, while 10 lines times 24 dots gives 240.
            Assert.Equal((576, (int?)240), calculator.Calculate(new PrinterInfo(0, 10)));
            Assert.Contains(log.Lines, line => line.StartsWith("WARN Printer width of 0 characters"));
        }

        [Fact]
        public void EncoderThresholdsBrightnessAndPutsTransparentPixelsOnWhite()
        {
            // The colours sit on each side of the 127 threshold, with a saturated colour and a
            // fully transparent pixel besides.
            var colors = new[]
            {
                new SKColor(126, 126, 126), // brightness below 127: black
                new SKColor(127, 127, 127), // white
                new SKColor(255, 0, 0),     // brightness 76.5: black
                new SKColor(0, 0, 0, 0),    // transparent black: paper
            };
            // With unpremultiplied alpha the colours are stored as set, so each test pixel reaches
            // the encoder with the values written.
            using (var bitmap = new SKBitmap(new SKImageInfo(colors.Length, 1, SKColorType.Rgba8888, SKAlphaType.Unpremul)))
            {
                for (var x = 0; x < colors.Length; x++)
                {
                    bitmap.SetPixel(x, 0, colors[x]);
                }
                using (var image = SKImage.FromBitmap(bitmap))
                using (var decoded = SKBitmap.Decode(MonochromePngEncoder.Encode(image)))
                {
                    Assert.Equal(
                        new[] { SKColors.Black, SKColors.White, SKColors.Black, SKColors.White },
                        Enumerable.Range(0, colors.Length).Select(x => decoded.GetPixel(x, 0)));
                }
            }
        }

        [Fact]
        public void UniqueFileNamesSkipTakenOnes()
        {
            var folder = Path.Combine(Path.GetTempPath(), "htmlforge-names-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // A taken number is recognised both as a plain name and as a name with a -page suffix.
            File.WriteAllText(Path.Combine(folder, "000000.png"), string.Empty);
            File.WriteAllText(Path.Combine(folder, "000001-page3.png"), string.Empty);

            // Numbers 0 and 1 are taken, so 2 is the first free one.
            Assert.Equal(Path.Combine(folder, "000002.html"), FileUtils.GenerateUniqueFileNames(folder).HtmlFileName);
            // The second call gives 3, so number 2 from the first call counts as taken even though
            // the test wrote no file for it.
            Assert.Equal(Path.Combine(folder, "000003.png"), FileUtils.GenerateUniqueFileNames(folder).PngFileName);
        }

        [Fact]
        public void DailyCleanupDeletesFoldersOlderThanTheCutoffAtOnce()
        {
            TestHost.Reset();
            var cleanup = new RenderedImageCleanupService(TestHost.LoadConfig(renderedImageSaveToFile: true), new PluginLog());
            // Builds folder names for dates a given number of days back, in the same pattern the
            // output folders use.
            string Dated(int daysAgo) => Path.Combine(TestHost.DataDir, "Outputs", DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd"));
            var notADate = Path.Combine(TestHost.DataDir, "Outputs", "keep");
            // With the default age of 10 days, the 11-day folder is past the cutoff, the 10-day
            // one is at it and stays, and a name that is not a date is ignored.
            foreach (var folder in new[] { Dated(11), Dated(10), Dated(0), notADate })
            {
                Directory.CreateDirectory(folder);
            }

            // The first run happens without waiting for the next day, so the test only waits up to
            // ten seconds for the old folder to go.
            using (DateUtils.StartDailyRecurringAction(cleanup.DeleteOldImages))
            {
                Assert.True(SpinWait.SpinUntil(() => !Directory.Exists(Dated(11)), TimeSpan.FromSeconds(10)));
            }

            // Checked after that first run: the boundary folder, today's folder and the non-date
            // folder all remain.
            Assert.All(new[] { Dated(10), Dated(0), notADate }, folder => Assert.True(Directory.Exists(folder)));
        }

        [Fact]
        public void AnExceptionOfTheDailyActionReachesTheErrorCallback()
        {
            var errors = new BlockingCollection<Exception>();

            // The action throws, and the second argument receives the exception.
            using (DateUtils.StartDailyRecurringAction(() => throw new InvalidOperationException("cleanup failed"), errors.Add))
            {
                // A blocking take with a timeout, since the callback arrives from another thread.
                Assert.True(errors.TryTake(out var error, TimeSpan.FromSeconds(10)));
                Assert.Equal("cleanup failed", error.Message);
            }
        }
    }
}
