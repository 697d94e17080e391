/*
 * Covers the Research screen: the licence gate, the chat, report generation and the response
 * dialog's HTML. Most tests open the panel, pick the known address and call Plugin.Unlock before
 * switching to Research, which replaces the licence form with the chat. Replies arrive
 * asynchronously, so the tests poll the shown text or wait for a printed line. The last tests
 * build a ResponseDialog directly on the host's UI thread. They reach its private methods by
 * reflection to check link handling and the markdown-to-HTML conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Atria.UI;
using Eto.Forms;
using Xunit;

namespace Atria.Tests
{
    [Collection("Plugin")]
    public class ResearchTests
    {
        [Fact]
        public void TheLicenceFormWarnsOnAnEmptyKeyAndStoresNoRefusedKey()
        {
            Plugin.OpenPanel();
            Plugin.Run("click Research");
            // With the key box empty, verifying only warns.
            Plugin.PrintedAfter(() => Plugin.Run("click Verify License"), "[Warning] License Required: Please enter a license key.");

            Plugin.Run("type ABC-123");
            Plugin.PrintedAfter(() => Plugin.Run("click Verify License"), "[Error] License Error: Invalid license key. Please try again.");
            // A refused key is never stored; asking for an unset key returns an empty string, and
            // the form stays shown.
            Assert.Equal("", SecureApiKeyManager.GetApiKey("LicenseKey"));
            Assert.Contains("Label: Enter License Key to Access Research Features", Plugin.Show());
        }

        [Fact]
        public void TryPremiumOpensTheSignupPageWithTheSystemOpener()
        {
            Plugin.OpenPanel();
            Plugin.Run("click Research");
            // Opened captures the address handed to the system opener instead of launching a
            // browser.
            Assert.Equal("https://premium-signup.example/signup", Plugin.Opened(() => Plugin.Run("click Try Premium for Free")));
        }

        static void OpenResearchBehindTheLicence(bool pickAddress = true)
        {
            Plugin.OpenPanel();
            if (pickAddress)
                Plugin.PickAddress(Plugin.Address);
            // Unlocking happens before the switch, so the Research screen builds the chat and not
            // the licence form.
            Plugin.Unlock();
            Plugin.Run("click Research");
        }

        [Fact]
        public void AskAtriaShowsTheQuestionAndAReplyFromTheParcelData()
        {
            OpenResearchBehindTheLicence();
            Plugin.Run("type What are the setbacks for this parcel?");
            Plugin.Run("click Ask Atria");
            // The reply is detected by the parcel ID it quotes, which shows it was built from the
            // picked parcel's data.
            Plugin.Eventually(() => Plugin.Show().Contains("Parcel ID: 1-01-01300"), "the reply");
            var shown = Plugin.Show();
            Assert.Contains("Label: What are the setbacks for this parcel?", shown);
            // Two messages reach the service: the system prompt and the question.
            Assert.Contains("**Messages received:** 2", shown);
            // After sending, the question box is cleared back to its placeholder.
            Assert.Contains("TextBox:  [Enter your question here...]", shown);
        }

        [Fact]
        public void ALongReplyIsCutWithAButtonThatOpensItWhole()
        {
            OpenResearchBehindTheLicence();
            var question = "Which setbacks apply? " + new string('x', 400) + " END";
            Plugin.Run("type " + question);
            Plugin.Run("click Ask Atria");
            Plugin.Eventually(() => Plugin.Show().Contains("Button: Open Full Response"), "the cut reply");
            var reply = Plugin.Host.VisibleControls().OfType<Label>().Single(l => l.Text.StartsWith("## Atria")).Text;
            // The panel label keeps the first 300 characters and appends "...", giving 303.
            Assert.Equal(303, reply.Length);
            Assert.EndsWith("...", reply);

            // The dialog dump ends with the closing html tag, so waiting for it captures the whole
            // page, including the end of the question the short label cut off.
            var dialog = Plugin.PrintedAfter(() => Plugin.Run("click Open Full Response"), "</html>");
            Assert.Contains("Dialog: Atria Response", dialog);
            Assert.Contains("x END", dialog);
        }

        [Fact]
        public async Task TheChatSendsTheSystemPromptAndTheLastTenMessages()
        {
            Plugin.OpenPanel();
            var counts = new List<string>();
            for (int i = 0; i < 6; i++)
            {
                var reply = await (Task<string>)Plugin.Call(Plugin.Panel, "MakeApiCall", "Question " + i, null);
                counts.Add(Regex.Match(reply, @"\*\*Messages received:\*\* (\d+)").Groups[1].Value);
            }
            // Each call adds its question and reply to the history, and the service counts the
            // system prompt plus what it was sent. Call 0 sends 1+1=2, call 4 sends 1+9=10, and
            // call 5 would send 1+11=12 but is capped to the last ten plus the prompt, giving 11.
            Assert.Equal(new[] { "2", "4", "6", "8", "10", "11" }, counts);
        }

        [Fact]
        public void AskingWithNoAddressOrNoQuestionWarns()
        {
            OpenResearchBehindTheLicence(pickAddress: false);
            Plugin.Run("type hello");
            // Without a picked address, asking only warns.
            Plugin.PrintedAfter(() => Plugin.Run("click Ask Atria"), "[Warning] Address Required: Please select a valid address before submitting.");

            // Re-running the command brings the panel back so an address can be picked on the
            // Project screen before returning to Research.
            Plugin.Run("Atria");
            Plugin.Run("click Project");
            Plugin.PickAddress(Plugin.Address);
            Plugin.Run("click Research");
            Plugin.Run("type ");
            // An empty question warns even when an address is picked.
            Plugin.PrintedAfter(() => Plugin.Run("click Ask Atria"), "[Warning] Input required: Please input a question or comment.");
        }

        [Fact]
        public void GenerateReportOpensTheReplyAsHtml()
        {
            OpenResearchBehindTheLicence();
            Plugin.Run("type Setbacks?");
            var printed = Plugin.PrintedAfter(() => Plugin.Run("click Generate Report"), "</html>");
            Assert.Contains("Dialog: Atria Response", printed);
            // The apostrophe in the heading is HTML-encoded.
            Assert.Contains("<h2>Atria&#39;s answer</h2>", printed);
            // Report mode appends a fixed instruction after the user's question.
            Assert.Contains("<strong>Your question:</strong> Setbacks? Present your answer as a report for a stakeholder.", printed);
        }

        [Fact]
        public void ALinkTheReportPageNavigatesToOpensWithTheSystemOpener()
        {
            var opened = Plugin.Opened(() => Plugin.Host.Invoke(() =>
            {
                var dialog = new AtriaSidebarPanel.ResponseDialog("[site](https://example.org/a?b=1)");
                // The dialog's content is a TableLayout whose first cell holds the WebView.
                var webView = (WebView)((TableLayout)dialog.Content).Rows[0].Cells[0].Control;
                var link = new WebViewLoadingEventArgs(new Uri("openlink:" + Uri.EscapeDataString("https://example.org/a?b=1")), true);
                // Simulates the page navigating to the openlink scheme with an escaped target. The
                // handler must cancel that navigation and pass the unescaped address to the system
                // opener.
                Plugin.Call(webView, "OnDocumentLoading", link);
                Assert.True(link.Cancel);
            }));
            Assert.Equal("https://example.org/a?b=1", opened);
        }

        [Fact]
        public void MarkdownBecomesEncodedHtml()
        {
            string html = null;
            Plugin.Host.Invoke(() =>
            {
                var dialog = new AtriaSidebarPanel.ResponseDialog("");
                // The converter is private and reached by reflection; the input mixes headings,
                // inline styles, a list item, two links and raw tags.
                html = (string)Plugin.Call(dialog, "ConvertSimpleMarkdownToHtml", string.Join("\n",
                    "# One", "### Three", "**bold** and *italic* and `code`", "- item",
                    "[site](https://example.org/a) [bad](javascript:alert(1))", "<script>x</script>"));
            });
            Assert.Contains("<h1>One</h1>", html);
            Assert.Contains("<h3>Three</h3>", html);
            Assert.Contains("<strong>bold</strong> and <em>italic</em> and <code>code</code>", html);
            Assert.Contains("<li>item</li>", html);
            // Only the https link becomes an anchor; the javascript link is reduced to its text.
            Assert.Contains("<a href=\"https://example.org/a\">site</a> bad", html);
            Assert.DoesNotContain("javascript:", html);
            // Raw tags in the input are HTML-encoded rather than passed through.
            Assert.Contains("&lt;script&gt;x&lt;/script&gt;", html);
        }
    }
}
