/*
 * Builds a Rhino side panel with two screens: a project screen that geocodes a typed address and
 * draws the site around it, and a research screen that sends questions to a chat-completions
 * endpoint once a license key checks out. Typing in the address box starts a debounced geocode
 * whose candidates fill a suggestion list. Picking one sets _selectedCandidate and
 * _parcelZoningInfo, shows a parcel summary, and reveals the project type and site option
 * sections. Draw Footprints then fetches the checked kinds of parcels, buildings, streets and
 * highways around that point, adds them as curves and extrusions on named layers, and zooms to the
 * tracked parcel and footprint ids. The chat and report buttons need both a verified license and
 * loaded parcel data. They send the first parcel plus recent conversation history, and show
 * answers as message bubbles or in ResponseDialog, which renders the reply's markdown as HTML in a
 * WebView.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Net.Http;
using System.Text;
using System.Threading;
using Eto.Forms;
using Eto.Drawing;
using Newtonsoft.Json;
using Rhino.UI;
using Rhino;
using Atria.Models;
using Atria.Services;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Timers;
using Rhino.Geometry;
using System.Linq;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using Layer = Rhino.DocObjects.Layer;
using ObjectAttributes = Rhino.DocObjects.ObjectAttributes;
using ObjectColorSource = Rhino.DocObjects.ObjectColorSource;
using ObjectPlotColorSource = Rhino.DocObjects.ObjectPlotColorSource;
using ObjectPlotWeightSource = Rhino.DocObjects.ObjectPlotWeightSource;
using ObjectMaterialSource = Rhino.DocObjects.ObjectMaterialSource;

namespace Atria.UI
{
    /// <summary>
    /// Dockable panel class. The Guid attribute gives it the fixed identity Rhino's panel system
    /// uses, and IPanel supplies the show, hide and close hooks near the end. All state lives in
    /// instance fields shared by the address, drawing and chat handlers, so these handlers depend
    /// on each other through those fields rather than through parameters.
    /// </summary>
    [System.Runtime.InteropServices.Guid("A8A31483-E75E-4ACA-8BEB-78A15CCF1B70")]
    public class AtriaSidebarPanel : Scrollable, IPanel
    {

        #region Panel Initialization
        /// <summary>
        /// Document that receives every layer, curve, brep and material the drawing methods create,
        /// and whose views are redrawn and zoomed afterwards.
        /// </summary>
        private RhinoDoc _doc;
        /// <summary>
        /// Recreated on every qualifying keystroke. Only a timer that survives 300 ms without
        /// another keystroke runs a geocode.
        /// </summary>
        private System.Timers.Timer _debounceTimer;
        private readonly GeocodingService _geocodingService;
        /// <summary>
        /// Latest geocode results. The list box shows their Address strings in the same order, and
        /// a selection is matched back here by exact address text. Set to null on short input or a
        /// failed geocode.
        /// </summary>
        private List<AddressCandidate> _addressCandidates;
        private ListBox _addressSuggestionsListBox;
        /// <summary>
        /// Holds the current key handler so the next list refresh can detach it before attaching a
        /// new one. Without this, each refresh would add another handler, and a single Down key
        /// would move the selection several rows.
        /// </summary>
        private EventHandler<KeyEventArgs>? _addressSuggestionsKeyDown;
        private Label _addressResultLabel;
        private OSMService _osmService;
        private Control _siteOptionsSection;
        private Control _projectDetailsSection;
        /// <summary>
        /// Holds one ParcelZoningInfo when an address resolved and null otherwise. The chat and
        /// report handlers refuse to run unless it has an entry, and they pass its first item to
        /// MakeApiCall.
        /// </summary>
        private List<ParcelZoningInfo> _parcelZoningInfo;
        private string _addressInput;
        private Label _taskStatusLabel;
        private TextBox _atriaChatBox;
        private Button _atriaChatSubmitButton;
        /// <summary>
        /// Created only with the licensed chat screen, so the address code checks it for null
        /// before showing or hiding it.
        /// </summary>
        private Spinner _loadingSpinner;
        /// <summary>
        /// Shared client for the license check and the chat requests. The constructor puts the
        /// bearer header on it once, so every request it sends carries that header.
        /// </summary>
        private readonly HttpClient _httpClient;
        private StackLayout _mainLayout;
        private Control _addressScreen;
        private Control _chatScreen;
        private StackLayout _messagesLayout;
        /// <summary>
        /// Holds exactly one screen at a time; SwitchToScreen empties it before adding the next.
        /// </summary>
        private StackLayout _contentArea;
        private Button _addressNavButton;
        private Button _chatNavButton;
        private Button _askForCodeButton;
        /// <summary>
        /// Candidate chosen from the suggestions. It stays non-null only when the parcel lookup for
        /// it returns data. It gates the Draw Footprints button, both draw methods and the chat
        /// handlers, and supplies the Location X and Y passed to the services.
        /// </summary>
        private AddressCandidate _selectedCandidate;
        /// <summary>
        /// Its value is read as feet by both draw methods and shown live in _radiusLabel.
        /// </summary>
        private Slider _radiusSlider;
        private Label _radiusLabel;
        private CheckBox _includeBuildings;
        private CheckBox _includeParcels;
        private CheckBox _includeStreets;
        /// <summary>
        /// Replaced for each debounced search after the previous one is cancelled. A search whose
        /// token was cancelled does not refresh the list box.
        /// </summary>
        private CancellationTokenSource _cts;

        private CheckBox _includeHighways;
        private Button _drawFootprintsButton;
        private TextBox _licenseInput;
        private string _licenseKey;
        /// <summary>
        /// License verification endpoint, taken from the ATRIA_GUMROAD_URL environment variable
        /// when that is set and otherwise from the built-in verify URL.
        /// </summary>
        private static readonly string GUMROAD_API_URL = Environment.GetEnvironmentVariable("ATRIA_GUMROAD_URL") ?? "https://api.gumroad.com/v2/licenses/verify";
        private const string PRODUCT_ID = "YOUR_GUMROAD_PRODUCT_ID";
        #endregion



/// <summary>
/// Snake_case key from the project type buttons, null until one is clicked. DisplayParcelInfo adds
/// it to the summary, and MakeApiCall puts it in the system prompt.
/// </summary>
private string _selectedProjectType;

        /// <summary>
        /// Read once when the panel is constructed. SIDKey becomes the bearer token on _httpClient,
        /// and GumroadAccessToken goes into the license form.
        /// </summary>
        private string SIDKey = SecureApiKeyManager.GetApiKey("SIDKey");
        private string GumroadAccessToken = SecureApiKeyManager.GetApiKey("GumroadAccessToken");
        /// <summary>
        /// Gains a user entry and an assistant entry per successful question for the panel's
        /// lifetime. MakeApiCall sends only the last ten entries.
        /// </summary>
        private List<ConversationEntry> _conversationHistory = new List<ConversationEntry>();
        /// <summary>
        /// Groups three lists that each start empty rather than null.
        /// </summary>
        public class OSMData
        {
            public List<BuildingData> Buildings { get; set; } = new List<BuildingData>();
            public List<StreetData> Streets { get; set; } = new List<StreetData>();
            public List<StreetData> Highways { get; set; } = new List<StreetData>();
        }

        /// <summary>
        /// One chat turn. MakeApiCall writes Role as "user" or "assistant" and sends Role and
        /// Content unchanged as a message object.
        /// </summary>
        public class ConversationEntry
        {
            public string Role { get; set; }
            public string Content { get; set; }
        }
        /// <summary>
        /// Creates the services and the HTTP client before CreateLayout, because the layout's
        /// license check posts through _httpClient. CreateLayout is async void, so the constructor
        /// returns before the panel has any content.
        /// </summary>
        public AtriaSidebarPanel(RhinoDoc doc)
        {
            _doc = doc;
            _geocodingService = new GeocodingService();
            _osmService = new OSMService();
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {SIDKey}");
            this.Size = new Size(350, 800);
            // Switches the active document's model units to feet, the unit the drawing code
            // produces: parcel points are metres times 3.28084, and the slider radius is read as
            // feet.
            Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem = Rhino.UnitSystem.Feet;
            CreateLayout();
        }

        /// <summary>
        /// Ids of the added parcel curves and building footprint curves; ZoomToExtents frames only
        /// these. They accumulate across draws.
        /// </summary>
        private List<Guid> _parcelIds = new List<Guid>();
        private List<Guid> _buildingIds = new List<Guid>();

        #region Gumroad Enrolment
        /// <summary>
        /// Decides which chat screen CreateChatScreen builds and gates both chat handlers. It is
        /// set from the stored key at startup and again after a successful manual verification.
        /// </summary>
        private bool _isLicenseVerified = false;
#pragma warning disable CS8602
        /// <summary>
        /// Checks the stored license key first, then builds the navbar and the address and chat
        /// screens, and shows the address screen. The check must finish before CreateChatScreen
        /// runs, because that method reads _isLicenseVerified once to choose between the license
        /// form and the chat UI.
        /// </summary>
        private async void CreateLayout()
        {
            _licenseKey = SecureApiKeyManager.GetApiKey("LicenseKey");
            _isLicenseVerified = await VerifyLicense(_licenseKey);

            _mainLayout = new StackLayout
            {
                Padding = new Padding(10),
                Spacing = 10
            };

            // Create navbar layout
            var navbar = CreateNavbar();
            _mainLayout.Items.Add(navbar);

            _contentArea = new StackLayout();
            _mainLayout.Items.Add(_contentArea);

            _addressScreen = CreateAddressScreen();
            _chatScreen = CreateChatScreen();

            // Must follow creation of both screens and both nav buttons, because SwitchToScreen
            // compares against _addressScreen and _chatScreen to decide which nav button to
            // disable.
            SwitchToScreen(_addressScreen); // Initial screen

            // Set the main layout as content
            Content = _mainLayout;
        }

        /// <summary>
        /// Two buttons that swap _contentArea between the screens. The lambdas read the fields at
        /// click time, so a chat screen rebuilt after license verification is the one shown.
        /// </summary>
        private Control CreateNavbar()
        {
            var navbar = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Padding = new Padding(5),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };

            _addressNavButton = new Button
            {
                Text = "Project",
                Font = new Font(FontFamilies.Monospace, 12),
                Width = 100,
                BackgroundColor = Color.FromArgb(192, 66, 64, 255)
            };

            _chatNavButton = new Button
            {
                Text = "Research",
                Font = new Font(FontFamilies.Monospace, 12),
                Width = 100,
                BackgroundColor = Color.FromArgb(192, 66, 64, 255)
            };

            _addressNavButton.Click += (sender, e) => SwitchToScreen(_addressScreen);
            _chatNavButton.Click += (sender, e) => SwitchToScreen(_chatScreen);

            navbar.Items.Add(_addressNavButton);
            navbar.Items.Add(_chatNavButton);
            return navbar;
        }
        #endregion



        #region Address
        /// <summary>
        /// Stacks the icon, the title, the address box with its hidden suggestion list, the result
        /// label, and the project details and site options sections. Both sections start hidden;
        /// UpdateSiteOptionsVisibility shows them once an address resolves to parcel data.
        /// </summary>
        private Control CreateAddressScreen()
        {
            var mainLayout = new DynamicLayout
            {
                DefaultPadding = new Padding(10),
                DefaultSpacing = new Size(10, 20)
            };

            // Add the new image at the top
            mainLayout.AddRow(null);
            // GetEmbeddedImage returns null when the resource name is not in the assembly, which
            // leaves the image view empty.
            var iconImage = new ImageView
            {
                Size = new Size(32, 32),
                Image = GetEmbeddedImage("Atria.EmbeddedResources.Location.png")
            };
            var centeredImageLayout = new StackLayout
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items = { iconImage }
            };
            mainLayout.AddRow(centeredImageLayout);

            mainLayout.AddRow(new Control[] { new Label { Text = "Project Location", Font = new Font(SystemFont.Bold, 18), TextAlignment = TextAlignment.Center } });
            mainLayout.AddRow(new Control[] { new Label { Text = "Enter your project location:", TextAlignment = TextAlignment.Center } });

            var addressInputLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 0,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            var addressInput = new TextBox
            {
                PlaceholderText = "e.g., 100 Main Street, Springfield, ST 00000",
                Width = 300,
                TextAlignment = TextAlignment.Center
            };
            // Each change restarts the debounce in AddressInput_TextChanged. Nothing is geocoded
            // until typing pauses for 300 ms with at least three characters.
            addressInput.TextChanged += AddressInput_TextChanged;

            _addressSuggestionsListBox = new ListBox
            {
                Visible = false,
                Height = 100,
                Width = 300
            };
            // A selection by mouse or by arrow keys fires AddressSuggestionSelected, which starts
            // a parcel lookup. The Enter key handler calls it again for the current row.
            _addressSuggestionsListBox.SelectedIndexChanged += AddressSuggestionSelected;

            addressInputLayout.Items.Add(addressInput);
            addressInputLayout.Items.Add(_addressSuggestionsListBox);

            mainLayout.AddRow(addressInputLayout);

            _addressResultLabel = new Label
            {
                Text = "",
                TextAlignment = TextAlignment.Left,
                Wrap = WrapMode.Word,
                Width = 300
            };

            mainLayout.AddRow(_addressResultLabel);

            var dividerLayout = new StackLayout
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items = { CreateDivider() }
            };
            mainLayout.AddRow(dividerLayout);

            _projectDetailsSection = CreateProjectDetailsSection();
            _projectDetailsSection.Visible = false;
            mainLayout.AddRow(_projectDetailsSection);

            mainLayout.AddRow(dividerLayout);

            _siteOptionsSection = CreateSiteOptionsSection();
            _siteOptionsSection.Visible = false;
            mainLayout.AddRow(_siteOptionsSection);

            return new Scrollable { Content = mainLayout };
        }

        /// <summary>
        /// Grid of five project type buttons in three rows, with the last row holding a single
        /// button.
        /// </summary>
        private Control CreateProjectDetailsSection()
        {
            var layout = new DynamicLayout
            {
                DefaultSpacing = new Size(5, 10)
            };

            layout.AddRow(new Control[] { new Label { Text = "Project Details", Font = new Font(SystemFont.Bold, 14), TextAlignment = TextAlignment.Center } });

            layout.AddRow(new Control[] { new Label { Text = "Select Project Type:", TextAlignment = TextAlignment.Center } });

            var buttonGrid = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow(
                        new TableCell(CreateProjectTypeButton("Single-Family", "single_family")),
                        new TableCell(CreateProjectTypeButton("Two-Family", "two_family"))
                    ),
                    new TableRow(
                        new TableCell(CreateProjectTypeButton("Multi-Family", "multi_family")),
                        new TableCell(CreateProjectTypeButton("Townhouse", "townhouse"))
                    ),
                    new TableRow(
                        new TableCell(CreateProjectTypeButton("Non-Residential", "non_residential"))
                    )
                }
            };

            layout.AddRow(buttonGrid);

            return layout;
        }

        /// <summary>
        /// The click hands the snake_case key, not the visible text, to HandleProjectTypeSelection;
        /// for example, the Two-Family button stores "two_family".
        /// </summary>
        private Button CreateProjectTypeButton(string text, string projectType)
        {
            var button = new Button
            {
                Text = text,
                Width = 140
            };
            button.Click += (sender, e) => HandleProjectTypeSelection(projectType);
            return button;
        }

        /// <summary>
        /// Stores the chosen key for the summary and the chat prompt, then hides the project
        /// details section. UpdateSiteOptionsVisibility shows the section again on the next address
        /// selection that resolves.
        /// </summary>
        private void HandleProjectTypeSelection(string projectType)
        {
            _selectedProjectType = projectType;
            if (_selectedProjectType == projectType)
            {
                _projectDetailsSection.Visible = false;
            }
        }

        /// <summary>
        /// Builds the radius slider, the four layer checkboxes and the Draw Footprints button. The
        /// button stays disabled until UpdateSiteOptionsVisibility sees a selected candidate.
        /// </summary>
        private Control CreateSiteOptionsSection()
        {
            var dynamicLayout = new DynamicLayout
            {
                DefaultPadding = new Padding(10),
                DefaultSpacing = new Size(10, 20)
            };

            dynamicLayout.AddRow(new Control[] { new Label { Text = "Site Options", Font = new Font(SystemFont.Bold, 16), TextAlignment = TextAlignment.Center } });

            _taskStatusLabel = new Label
            {
                Text = "",
                TextAlignment = TextAlignment.Center,
                Wrap = WrapMode.Word,
                Width = 300
            };

            dynamicLayout.AddRow(_taskStatusLabel);

            dynamicLayout.AddRow(new Control[] { new Label { Text = "Use Atria to draw footprints of your project:", Font = new Font(SystemFont.Bold, 16), TextAlignment = TextAlignment.Center } });
            dynamicLayout.AddRow(new Control[] { new Label { Text = "parcel, surrounding buildings, roadways, and more.", Font = new Font(SystemFont.Bold, 16), TextAlignment = TextAlignment.Center } });

            // Radius in feet from 1 to 5000, default 50. DrawParcels sends it unchanged, and
            // DrawOSMData converts it to whole metres.
            _radiusSlider = new Slider { MinValue = 1, MaxValue = 5000, Value = 50 };
            _radiusLabel = new Label { Text = "Radius: 50 feet", TextAlignment = TextAlignment.Center };

            _includeBuildings = new CheckBox { Text = "Include Buildings", Checked = true };
            _includeParcels = new CheckBox { Text = "Include Parcels", Checked = true };
            _includeStreets = new CheckBox { Text = "Include Streets", Checked = true };
            _includeHighways = new CheckBox { Text = "Include Highways", Checked = true };

            // The label tracks the slider live; the value itself is read only when drawing starts.
            _radiusSlider.ValueChanged += (sender, e) => _radiusLabel.Text = $"Radius: {_radiusSlider.Value} feet";

            // Enabled only by UpdateSiteOptionsVisibility and by HandleDrawFootprints when a run
            // ends.
            _drawFootprintsButton = new Button { Text = "Draw Footprints", Enabled = false };
            _drawFootprintsButton.Click += async (sender, e) => await HandleDrawFootprints();


            dynamicLayout.AddRow(_radiusSlider);

            var checkboxLayout1 = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Items = { _includeBuildings, _includeParcels }
            };

            var checkboxLayout2 = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Items = { _includeStreets, _includeHighways }
            };

            dynamicLayout.AddRow(_radiusLabel);
            dynamicLayout.AddRow(checkboxLayout1);
            dynamicLayout.AddRow(checkboxLayout2);
            dynamicLayout.AddRow(_drawFootprintsButton);

            return dynamicLayout;
        }

        /// <summary>
        /// Runs the parcel step and then the OSM step in order. Disabling the button for the whole
        /// run keeps a second click from starting overlapping draws. The OSM step runs if any of
        /// its three checkboxes is set, and DrawOSMData checks each box again when drawing.
        /// </summary>
        private async Task HandleDrawFootprints()
        {
            _drawFootprintsButton.Enabled = false;

            try
            {
                if (_includeParcels.Checked.Value)
                {
                    await DrawParcels();
                }

                if (_includeBuildings.Checked.Value || _includeStreets.Checked.Value || _includeHighways.Checked.Value)
                {
                    await DrawOSMData();
                }

                // The redraw and zoom run only if neither draw step threw. Both draw methods log
                // their own errors and then throw them on, so a failed step shows the error.
                _doc.Views.Redraw();
                ZoomToExtents();
                _taskStatusLabel.Text = "Successfully drew features. Check Rhino command line for details.";
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error: {ex}");
                _taskStatusLabel.Text = "Error: " + ex.Message;
                MessageBox.Show("An error occurred. Check Rhino's command line for details.", "Error", MessageBoxButtons.OK, MessageBoxType.Error);
            }
            finally
            {
                _drawFootprintsButton.Enabled = true;
            }
        }

        /// <summary>
        /// Opens only absolute http or https URLs and picks the launcher by operating system: the
        /// shell on Windows, open on macOS, xdg-open on Linux. Any other scheme, an unparsable
        /// string or a launch failure ends in a message box instead of an exception, so callers
        /// such as link clicks in ResponseDialog need no error handling.
        /// </summary>
        private static void OpenUrlSafely(string url)
        {
            try
            {
                // TryCreate with UriKind.Absolute rejects text without a scheme, such as
                // "example.com/page", and the scheme test then rejects every scheme other than
                // http and https.
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uriResult)
                    && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps))
                {
                    if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                    }
                    else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                    {
                        System.Diagnostics.Process.Start("open", url);
                    }
                    else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                    {
                        System.Diagnostics.Process.Start("xdg-open", url);
                    }
                    else
                    {
                        MessageBox.Show("Unable to open URL on this platform.", "Error", MessageBoxButtons.OK, MessageBoxType.Error);
                    }
                }
                else
                {
                    MessageBox.Show("Invalid URL format.", "Error", MessageBoxButtons.OK, MessageBoxType.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening URL: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxType.Error);
            }
        }

        /// <summary>
        /// Fetches parcels within the slider radius of the selected candidate and adds each one as
        /// a polyline on the Parcels layer, recording the ids for zooming. A bad parcel is logged
        /// and counted without stopping the loop. A failure outside the loop, such as the fetch, is
        /// logged and rethrown so HandleDrawFootprints reports it.
        /// </summary>
        private async Task DrawParcels()
{
    // Also covers a missing candidate, returning quietly rather than throwing, so the OSM step
    // still runs.
    if (!_includeParcels.Checked.Value || _selectedCandidate == null)
    {
        RhinoApp.WriteLine("Parcel drawing is not enabled or no address selected.");
        return;
    }

    try
    {
        // Unlike DrawOSMData, the slider value goes to the service without conversion, and the
        // point is given as X then Y.
        int radius = _radiusSlider.Value;
        var parcelZoningInfo = await _geocodingService.GetParcelZoningInfoAsync(_selectedCandidate.Location.X, _selectedCandidate.Location.Y, radius);

        // A missing or empty parcel list is not an error: the method logs and returns, so the OSM
        // step and the zoom still run.
        if (parcelZoningInfo?.Parcels == null || !parcelZoningInfo.Parcels.Any())
        {
            RhinoApp.WriteLine("No parcel data available.");
            return;
        }

        // Finds or creates the layer with black styling before any parcel uses its index.
        Layer parcelsLayer = EnsureLayerExists("Parcels", System.Drawing.Color.Black);
        int parcelCount = 0;
        int errorCount = 0;

        // Geographic WGS84 to UTM zone 15 north, built once for all parcels; the projected output
        // is in metres.
        var wgs84 = GeographicCoordinateSystem.WGS84;
        var utmZone15 = ProjectedCoordinateSystem.WGS84_UTM(15, true);
        var transform = new CoordinateTransformationFactory()
            .CreateFromCoordinateSystems(wgs84, utmZone15);

        foreach (var parcel in parcelZoningInfo.Parcels)
        {
            if (parcel.Geometry?.Rings == null || !parcel.Geometry.Rings.Any())
            {
                RhinoApp.WriteLine($"No geometry data for parcel {parcel.PARID}");
                continue;
            }

            try
            {
                var points = new List<Point3d>();
                // Every ring of a parcel is appended to one point list, so a parcel with two rings
                // becomes a single polyline that runs through the first ring's points and then the
                // second ring's.
                foreach (var ring in parcel.Geometry.Rings)
                {
                    foreach (var coord in ring)
                    {
                        // coord[0] and coord[1] go in as the transform's x and y, in their source
                        // order.
                        var utmCoordinates = transform.MathTransform.Transform(new[] { coord[0], coord[1] });
                        // Metres become feet by multiplying by 3.28084, with z set to zero; an
                        // easting of 500000 m, for example, lands at x = 1640420 ft.
                        points.Add(new Point3d(utmCoordinates[0] * 3.28084, utmCoordinates[1] * 3.28084, 0));
                    }
                }

                // A parcel whose curve fails validation, for example one built from a single
                // point, is logged and skipped without being counted as an error.
                var curve = new PolylineCurve(points);
                if (!curve.IsValid)
                {
                    RhinoApp.WriteLine($"Invalid curve created for parcel {parcel.PARID}");
                    continue;
                }

                // Every display property follows the Parcels layer, and the object name carries
                // the parcel id.
                var attributes = new ObjectAttributes
                {
                    ColorSource = ObjectColorSource.ColorFromLayer,
                    Name = $"Parcel {parcel.PARID}",
                    LayerIndex = parcelsLayer.Index,
                    PlotColorSource = ObjectPlotColorSource.PlotColorFromLayer,
                    PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromLayer,
                    MaterialSource = ObjectMaterialSource.MaterialFromLayer
                };

                // Guid.Empty means the document rejected the curve; only accepted ids reach
                // _parcelIds and the count.
                Guid curveId = _doc.Objects.AddCurve(curve, attributes);
                if (curveId != Guid.Empty)
                {
                    _parcelIds.Add(curveId);
                    parcelCount++;
                }
                else
                {
                    RhinoApp.WriteLine($"Failed to add curve for parcel {parcel.PARID}");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error processing parcel {parcel.PARID}: {ex.Message}");
                errorCount++;
            }
        }

        RhinoApp.WriteLine($"Added {parcelCount} parcels, {errorCount} errors.");
    }
    catch (Exception ex)
    {
        RhinoApp.WriteLine($"Error drawing parcels: {ex.Message}");
        // A rethrow here also skips the OSM step, because HandleDrawFootprints starts that step
        // only after DrawParcels completes.
        throw;
    }
}

        /// <summary>
        /// Fetches buildings, streets and highways around the selected candidate in one call, then
        /// draws each kind that is checked and non-empty onto its own layer. Per-building failures
        /// are counted inside DrawBuildings. An exception escaping the fetch or DrawRoads is logged
        /// and rethrown to HandleDrawFootprints.
        /// </summary>
        private async Task DrawOSMData()
        {
            try
            {
                // All four layers are created or restyled up front, even when the candidate check
                // below returns or a kind is unchecked.
                Layer buildingsLayer2D = EnsureLayerExists("Buildings_2D", System.Drawing.Color.FromArgb(136, 136, 136));
                Layer buildingsLayer3D = EnsureLayerExists("Buildings_3D", System.Drawing.Color.FromArgb(136, 136, 136));
                Layer highwaysLayer = EnsureLayerExists("Highways", System.Drawing.Color.FromArgb(136, 136, 136));
                Layer streetsLayer = EnsureLayerExists("Roads", System.Drawing.Color.FromArgb(136, 136, 136));

                int radiusInFeet = _radiusSlider.Value;
                // Converts feet to metres, and the cast below truncates: the default 50 ft gives
                // 15.24 m and sends 15, while 1 ft sends 0.
                double radiusInMeters = radiusInFeet * 0.3048;

                if (_selectedCandidate == null)
                {
                    RhinoApp.WriteLine("No selected candidate. Unable to draw OSM data.");
                    return;
                }

                // The point goes in as Y then X, the reverse of the X, Y order given to
                // GetParcelZoningInfoAsync.
                var (buildings, streets, highways) = await _osmService.FetchOSMDataAsync(
                    _selectedCandidate.Location.Y,
                    _selectedCandidate.Location.X,
                    (int)radiusInMeters,
                    true,
                    true
                );

                // Returns only when all three lists are null or empty; if any list has items, each
                // kind is judged separately below.
                if ((buildings == null || !buildings.Any()) &&
                    (streets == null || !streets.Any()) &&
                    (highways == null || !highways.Any()))
                {
                    RhinoApp.WriteLine("No OSM data found or all data is empty.");
                    return;
                }

                if (_includeBuildings.Checked.Value && buildings != null && buildings.Any())
                {
                    RhinoApp.WriteLine("Drawing buildings...");
                    DrawBuildings(buildings, buildingsLayer2D, buildingsLayer3D);
                }
                else
                {
                    RhinoApp.WriteLine("No buildings to draw or buildings not included.");
                }

                if (_includeStreets.Checked.Value && streets != null && streets.Any())
                {
                    RhinoApp.WriteLine("Drawing streets...");
                    DrawRoads(streets, streetsLayer, "Street");
                }
                else
                {
                    RhinoApp.WriteLine("No streets to draw or streets not included.");
                }
                if (_includeHighways.Checked.Value && highways != null && highways.Any())
                {
                    RhinoApp.WriteLine("Drawing highways...");
                    DrawRoads(highways, highwaysLayer, "Highway");
                }
                else
                {
                    RhinoApp.WriteLine("No highways to draw or highways not included.");
                }

                // The counts reflect what the service returned, including unchecked kinds, not
                // what was drawn; DrawBuildings and DrawRoads log their own success and failure
                // counts.
                RhinoApp.WriteLine($"Finished drawing: {buildings?.Count ?? 0} buildings, {streets?.Count ?? 0} streets, and {highways?.Count ?? 0} highways.");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error in DrawOSMData: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// For each footprint of at least three points, adds a closed 2D curve on layer2D and a
        /// capped extrusion on layer3D. Only the 2D curve id goes into _buildingIds, so
        /// ZoomToExtents frames footprints rather than solids. Any failure for one building,
        /// whether logged or thrown, counts in failCount and moves on, and a building whose
        /// extrusion fails keeps its 2D curve but is still counted as failed.
        /// </summary>
        private void DrawBuildings(List<BuildingData> buildings, Layer layer2D, Layer layer3D)
        {
            if (buildings == null || !buildings.Any())
            {
                RhinoApp.WriteLine("No buildings to draw.");
                return;
            }

            System.Drawing.Color buildingColor = System.Drawing.Color.FromArgb(180, 180, 180);
            int successCount = 0;
            int failCount = 0;

            foreach (var building in buildings)
            {
                // Fewer than three points cannot enclose an area, so such footprints are skipped
                // before any curve is built.
                if (building.Footprint == null || building.Footprint.Count < 3)
                {
                    RhinoApp.WriteLine($"Invalid building footprint. Points: {building.Footprint?.Count ?? 0}");
                    failCount++;
                    continue;
                }

                try
                {
                    // Reverses the footprint's point order. The extrusion direction depends on the
                    // curve's orientation, which is why PathTangent is checked below.
                    PolylineCurve curve = new PolylineCurve(building.Footprint);
                    curve.Reverse();
                    if (!curve.IsValid || !curve.IsClosed)
                    {
                        RhinoApp.WriteLine($"Invalid footprint curve. IsValid: {curve.IsValid}, IsClosed: {curve.IsClosed}");
                        // Tries to close the curve within the active document's absolute
                        // tolerance. If the curve is still invalid or open, the building is
                        // skipped.
                        curve.MakeClosed(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                        if (!curve.IsValid || !curve.IsClosed)
                        {
                            RhinoApp.WriteLine("Failed to close the footprint curve.");
                            failCount++;
                            continue;
                        }
                    }

                    var footprint = new ObjectAttributes
                    {
                        ColorSource = ObjectColorSource.ColorFromLayer,
                        Name = "Building_2D",
                        LayerIndex = layer2D.Index
                    };
                    Guid footprintId = _doc.Objects.AddCurve(curve, footprint);
                    if (footprintId == Guid.Empty)
                    {
                        RhinoApp.WriteLine("Failed to add 2D footprint curve.");
                        failCount++;
                        continue;
                    }
                    _buildingIds.Add(footprintId);

                    // Every solid is at least 19 units tall: a building reported at 0 or 12
                    // becomes 19, one at 40 stays 40, and the value shows in the object name with
                    // two decimals, for example Building_3D_Height_19.00.
                    double height = Math.Max(building.Height, 19);
                    // The true argument caps both ends, so the brep is a closed solid. A null
                    // result counts as a failure, while the 2D footprint already added stays in
                    // the document.
                    Extrusion extrusion = Extrusion.Create(curve, height, true);
                    if (extrusion == null)
                    {
                        RhinoApp.WriteLine($"Failed to create extrusion for building. Type: {building.Type}, Height: {height}");
                        failCount++;
                        continue;
                    }

                    // A negative Z path tangent means the solid would grow downward from the
                    // footprint, so it is rebuilt with the height negated to point it up.
                    if (extrusion.PathTangent.Z < 0) {
                        extrusion = Extrusion.Create(curve, -height, true);
                    }

                    // Colour comes from the object rather than the layer, and each building adds
                    // its own new material, with the same grey diffuse colour, to the document's
                    // material table.
                    var extrusionAttributes = new ObjectAttributes
                    {
                        ColorSource = ObjectColorSource.ColorFromObject,
                        ObjectColor = buildingColor,
                        Name = $"Building_3D_Height_{height:F2}",
                        LayerIndex = layer3D.Index,
                        MaterialSource = ObjectMaterialSource.MaterialFromObject,
                        MaterialIndex = _doc.Materials.Add(new Rhino.DocObjects.Material
                        {
                            DiffuseColor = buildingColor,
                            Shine = 0.5
                        })
                    };
                    var brep = extrusion.ToBrep();
                    Guid brepId = _doc.Objects.AddBrep(brep, extrusionAttributes);
                    if (brepId == Guid.Empty)
                    {
                        RhinoApp.WriteLine("Failed to add 3D building brep.");
                        failCount++;
                        continue;
                    }

                    successCount++;
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Error processing building: {ex.Message}");
                    RhinoApp.WriteLine($"Stack trace: {ex.StackTrace}");
                    failCount++;
                }
            }

            RhinoApp.WriteLine($"Building drawing complete. Successful: {successCount}, Failed: {failCount}");
        }

        /// <summary>
        /// Adds each road with at least two points as one open polyline on the given layer, named
        /// with the prefix, the road name and the road type. Unlike DrawBuildings, there is no
        /// per-road try, so an exception from one road ends the loop and propagates to DrawOSMData.
        /// Log lines use the prefix lower-cased, for example "street".
        /// </summary>
        private void DrawRoads(List<StreetData> roads, Layer layer, string prefix)
        {
            if (roads == null || !roads.Any())
            {
                RhinoApp.WriteLine($"No {prefix.ToLower()} to draw.");
                return;
            }

            int successCount = 0;
            int failCount = 0;

            foreach (var road in roads)
            {
                if (road.Points == null || road.Points.Count < 2)
                {
                    RhinoApp.WriteLine($"Invalid {prefix.ToLower()} data encountered. Points: {road.Points?.Count ?? 0}");
                    failCount++;
                    continue;
                }

                // Built directly from the service points with no validity check; AddCurve
                // returning Guid.Empty is the only rejection counted.
                PolylineCurve curve = new PolylineCurve(road.Points);
                ObjectAttributes attributes = new ObjectAttributes
                {
                    ColorSource = ObjectColorSource.ColorFromLayer,
                    Name = $"{prefix}: {road.Name} ({road.Type})",
                    LayerIndex = layer.Index,
                };

                Guid curveId = _doc.Objects.AddCurve(curve, attributes);
                if (curveId == Guid.Empty)
                {
                    RhinoApp.WriteLine($"Failed to add {prefix.ToLower()} curve.");
                    failCount++;
                    continue;
                }

                successCount++;
            }

            RhinoApp.WriteLine($"{prefix} drawing complete. Successful: {successCount}, Failed: {failCount}");
        }

        /// <summary>
        /// Looks a layer up by name and, when it is absent, creates it with the given colour, a
        /// matching plot colour and a 0.35 plot weight. When it exists, the same three properties
        /// are assigned on the returned Layer object. Either way, callers get a layer whose Index
        /// they put into object attributes.
        /// </summary>
        private Layer EnsureLayerExists(string layerName, System.Drawing.Color color)
        {
            Layer? layer = _doc.Layers.FindName(layerName);
            if (layer == null)
            {
                Layer newLayer = new Layer { Name = layerName, Color = color, PlotColor = color, PlotWeight = 0.35 };
                int index = _doc.Layers.Add(newLayer);
                // Reading back from the table by the returned index gives the document's layer
                // rather than the local template object.
                layer = _doc.Layers[index];
            }
            else
            {
                layer.Color = color;
                layer.PlotColor = color;
                layer.PlotWeight = 0.35;
            }
            return layer;
        }

        /// <summary>
        /// Frames every viewport on the parcel and footprint curves this panel has added, ignoring
        /// all other geometry in the document.
        /// </summary>
        private void ZoomToExtents()
        {
            // Only curve objects are listed, so the 3D extrusions never contribute. Ids from
            // earlier draws still count if those curves remain in the document.
            var objects = _doc.Objects.GetObjectList(Rhino.DocObjects.ObjectType.Curve)
                .Where(obj => _parcelIds.Contains(obj.Id) || _buildingIds.Contains(obj.Id)).ToList();

            if (objects.Any())
            {
                var bbox = new BoundingBox(objects.SelectMany(obj => obj.Geometry.GetBoundingBox(true).GetCorners()));

                // Grows the box by a tenth of its diagonal in every direction to leave a margin: a
                // 1000 ft diagonal adds 100 ft on each side.
                bbox.Inflate(bbox.Diagonal.Length * 0.1);

                foreach (var view in _doc.Views)
                {
                    view.ActiveViewport.ZoomBoundingBox(bbox);
                    view.Redraw();
                }
            }
            else
            {
                RhinoApp.WriteLine("No objects found to zoom to.");
            }
        }

        /// <summary>
        /// Debounces geocoding: each keystroke discards the pending timer and starts a new 300 ms
        /// one-shot timer, so only a pause in typing reaches the geocoder. Input shorter than three
        /// characters after trimming instead hides the suggestions and clears the candidates.
        /// </summary>
        private void AddressInput_TextChanged(object sender, EventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            string input = textBox.Text.Trim();

            // Trimmed input of fewer than three characters, such as "12 ", hides the list and
            // drops the candidates.
            if (string.IsNullOrWhiteSpace(input) || input.Length < 3)
            {
                _addressSuggestionsListBox.Visible = false;
                _addressCandidates = null;
                return;
            }

            // Stopping and disposing the previous timer before replacing it means a keystroke
            // within 300 ms cancels the earlier search before it starts.
            if (_debounceTimer != null)
            {
                _debounceTimer.Stop();
                _debounceTimer.Dispose();
            }

            _debounceTimer = new System.Timers.Timer(300); // 300ms debounce time

            // Elapsed runs on a thread-pool thread, not the UI thread, which is why the list box
            // update goes through UpdateAddressSuggestionsListBox and its Invoke.
            _debounceTimer.Elapsed += async (s, args) =>
            {
                _debounceTimer.Stop();

                // Cancels any earlier geocode still in flight before starting this one with a
                // fresh token source.
                _cts?.Cancel();

                _cts = new CancellationTokenSource();

                CancellationToken cancellationToken = _cts.Token;

                try
                {
                    // input is the text captured when this timer was created, so the query is the
                    // text as it stood at the last keystroke.
                    _addressCandidates = await _geocodingService.GeocodeAddressAsync(input, cancellationToken);

                    // A cancelled search skips the list refresh even if the service returned
                    // normally.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        UpdateAddressSuggestionsListBox();
                    }
                }
                catch (OperationCanceledException)
                {
                    RhinoApp.WriteLine("Previous address geocoding request was canceled.");
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Error in AddressInput_TextChanged: {ex.Message}");
                    _addressCandidates = null;
                }
            };

            _debounceTimer.AutoReset = false; // Ensure the timer only triggers once per interval
            _debounceTimer.Start();
        }


        /// <summary>
        /// Rebuilds the suggestion list on the UI thread from _addressCandidates, shows it and
        /// replaces its keyboard handler. Down and Up move the selection within bounds, and Enter
        /// reruns AddressSuggestionSelected for a chosen row.
        /// </summary>
        private void UpdateAddressSuggestionsListBox()
        {
            Application.Instance.Invoke(() =>
            {
                _addressSuggestionsListBox.Items.Clear();

                foreach (var candidate in _addressCandidates)
                {
                    _addressSuggestionsListBox.Items.Add(candidate.Address);
                }

                _addressSuggestionsListBox.Visible = true;
                // Removing the previous handler before adding the new one keeps exactly one
                // handler attached however many refreshes run; removing a null handler the first
                // time does nothing.
                _addressSuggestionsListBox.KeyDown -= _addressSuggestionsKeyDown;
                _addressSuggestionsListBox.KeyDown += _addressSuggestionsKeyDown = (sender, e) =>
                {
                    if (e.Key == Keys.Down)
                    {
                        // Down stops at the last row and Up at the first, so the index never
                        // leaves the list. Each change fires SelectedIndexChanged, and with it a
                        // parcel lookup.
                        if (_addressSuggestionsListBox.SelectedIndex < _addressSuggestionsListBox.Items.Count - 1)
                        {
                            _addressSuggestionsListBox.SelectedIndex++;
                        }
                        e.Handled = true;
                    }
                    else if (e.Key == Keys.Up)
                    {
                        if (_addressSuggestionsListBox.SelectedIndex > 0)
                        {
                            _addressSuggestionsListBox.SelectedIndex--;
                        }
                        e.Handled = true;
                    }
                    else if (e.Key == Keys.Enter)
                    {
                        if (_addressSuggestionsListBox.SelectedIndex >= 0)
                        {

                            // Enter repeats the lookup for the row already selected, since moving
                            // to that row has already raised SelectedIndexChanged once.
                            AddressSuggestionSelected(this, EventArgs.Empty);
                            e.Handled = true;
                        }
                    }
                };
            });
        }



        /// <summary>
        /// Resolves the chosen suggestion to a candidate, fetches its parcel and zoning data with a
        /// radius of 100, and shows the summary. Each failure path logs, shows a message in the
        /// result label, and leaves _selectedCandidate and _parcelZoningInfo null. The finally
        /// block hides the suggestions and calls UpdateSiteOptionsVisibility, which shows or hides
        /// the project sections to match whether a candidate survived.
        /// </summary>
        private async void AddressSuggestionSelected(object sender, EventArgs e)
        {

            try
            {
                // Reset UI state and previously stored parcel info
                _selectedCandidate = null;
                // Both fields are cleared first, so an early return below never leaves the
                // previous address's parcel data paired with a new selection.
                _parcelZoningInfo = null;

                // Check if the ListBox is null or has no valid selection
                if (_addressSuggestionsListBox == null || _addressSuggestionsListBox.SelectedIndex < 0)
                {
                    RhinoApp.WriteLine("No address selected in listbox.");
                    SafeUpdateUI("Please select a valid address.", true);
                    return;
                }

                // Check if _addressCandidates is null or empty
                if (_addressCandidates == null || !_addressCandidates.Any())
                {
                    RhinoApp.WriteLine("Address candidates list is null or empty.");
                    SafeUpdateUI("No valid addresses available.", true);
                    return;
                }

                // Get the selected address safely
                string selectedAddress = _addressSuggestionsListBox.SelectedValue?.ToString();
                if (string.IsNullOrEmpty(selectedAddress))
                {
                    RhinoApp.WriteLine("Selected address string is null or empty.");
                    SafeUpdateUI("Invalid address selection.", true);
                    return;
                }

                // Find the selected candidate based on the selected address
                _selectedCandidate = _addressCandidates.FirstOrDefault(c => c.Address == selectedAddress);
                // Candidates are matched by exact address text, so if two candidates share an
                // address, the first one wins.
                if (_selectedCandidate == null)
                {
                    RhinoApp.WriteLine("No matching candidate found for selected address.");
                    SafeUpdateUI("Selected address not found in candidates.", true);
                    return;
                }

                _addressInput = _selectedCandidate.Address;

                SafeUpdateUI("Fetching parcel information...", true);

                // Optional loading spinner
                if (_loadingSpinner != null)
                {
                    _loadingSpinner.Visible = true;
                }

                try
                {
                    // This fetch uses a fixed 100 rather than the slider value that DrawParcels
                    // uses.
                    int radius = 100; // Define the radius for fetching parcel info
                    var parcelZoningInfo = await _geocodingService.GetParcelZoningInfoAsync(
                        _selectedCandidate.Location.X,
                        _selectedCandidate.Location.Y,
                        radius
                    );

                    if (parcelZoningInfo != null)
                    {
                        // Wrapped in a one-item list because the chat handlers check Any() and
                        // take First().
                        _parcelZoningInfo = new List<ParcelZoningInfo> { parcelZoningInfo };
                        DisplayParcelInfo(parcelZoningInfo);
                    }
                    else
                    {
                        SafeUpdateUI("No parcel information available for this address.", true);
                        _selectedCandidate = null;
                        _parcelZoningInfo = null;
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Error fetching parcel information: {ex}");
                    SafeUpdateUI("Error fetching parcel information: " + ex.Message, true);
                    _selectedCandidate = null;
                    _parcelZoningInfo = null;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Unhandled exception in AddressSuggestionSelected: {ex}");
                SafeUpdateUI("An unexpected error occurred. Please try again.", true);
                _selectedCandidate = null;
                _parcelZoningInfo = null;
            }
            finally
            {
                // Optionally hide the loading spinner
                if (_loadingSpinner != null)
                {
                    _loadingSpinner.Visible = false;
                }

                // Hide the suggestions list box after selection
    if (_addressSuggestionsListBox != null)
    {
        _addressSuggestionsListBox.Visible = false;
    }

                // Update visibility of site options based on selection
                UpdateSiteOptionsVisibility();
            }
        }

        /// <summary>
        /// Writes to the result label. centerAlign only ever switches alignment to centre and never
        /// back, and a missing label is ignored.
        /// </summary>
        private void SafeUpdateUI(string message, bool centerAlign = false)
        {
            if (_addressResultLabel != null)
            {
                _addressResultLabel.Text = message;
                if (centerAlign)
                {
                    _addressResultLabel.TextAlignment = TextAlignment.Center;
                }
            }
        }

        /// <summary>
        /// Moves to the UI thread and sets the draw button's Enabled and both sections' Visible to
        /// whether a candidate is selected. It is called at the end of every address selection.
        /// </summary>
        private void UpdateSiteOptionsVisibility()
        {
            Application.Instance.Invoke(() =>
            {
                bool isAddressSelected = _selectedCandidate != null;

                if (_drawFootprintsButton != null)
                {
                    _drawFootprintsButton.Enabled = isAddressSelected;
                }

                if (_siteOptionsSection != null)
                {
                    _siteOptionsSection.Visible = isAddressSelected;
                }

                if (_projectDetailsSection != null)
                {
                    _projectDetailsSection.Visible = isAddressSelected;
                }
            });
        }


        #endregion
        #region Gumroad Enrolment
        /// <summary>
        /// Posts the access token, the product id and the key as a form, and reads success from the
        /// JSON reply whatever the HTTP status. Returns true only when success is a JSON true. A
        /// missing field, a false value, a non-JSON body or any network error gives false, and
        /// exceptions are logged rather than thrown.
        /// </summary>
        private async Task<bool> VerifyLicense(string licenseKey)
        {
            try
            {
                var formContent = new FormUrlEncodedContent(new[]
                {
            new KeyValuePair<string, string>("access_token", GumroadAccessToken),
            new KeyValuePair<string, string>("product_id", PRODUCT_ID),
            new KeyValuePair<string, string>("license_key", licenseKey)
        });

                HttpResponseMessage response = await _httpClient.PostAsync(GUMROAD_API_URL, formContent);
                string responseString = await response.Content.ReadAsStringAsync();
                
                // Parse the JSON response
                var responseJson = JObject.Parse(responseString);
                return responseJson["success"]?.Value<bool>() == true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("License verification error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Appends a chat bubble to _messagesLayout: user text right-aligned and replies
        /// left-aligned, on different background colours. Blank messages, including a null reply,
        /// are dropped. A message over 500 characters is cut to its first 300 plus "...", with an
        /// Open Full Response button below it that shows the whole text; an 800-character reply
        /// therefore shows 303 characters.
        /// </summary>
        private void AddMessage(string message, bool isUser)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            var messageLabel = new Label
            {
                Text = message,
                TextAlignment = isUser ? TextAlignment.Right : TextAlignment.Left,
                TextColor = Colors.White,
                Wrap = WrapMode.Word
            };

            // Width 450 with height -1 lets the panel size its height to the wrapped text.
            var messagePanel = new Panel
            {
                BackgroundColor = isUser ? Color.FromArgb(112, 112, 112, 255) : Color.FromArgb(76, 88, 102, 255),
                Content = messageLabel,
                Padding = new Padding(5),
                Size = new Size(450, -1)
            };

            if (messageLabel.Text.Length > 500)
            {
                messageLabel.Text = messageLabel.Text.Substring(0, 300) + "...";

                _messagesLayout.Items.Add(messagePanel);

                var openResponseButton = new Button
                {
                    BackgroundColor = Color.FromArgb(192, 66, 64, 255),
                    Text = "Open Full Response",
                    TextColor = Colors.White,
                    Width = 200
                };

                _messagesLayout.Items.Add(openResponseButton);

                openResponseButton.Click += (sender, e) =>
                {
                    // The dialog gets the untruncated message captured by the closure, not the
                    // shortened label text.
                    var responseDialog = new ResponseDialog(message);
                    responseDialog.ShowModal(this);
                };
            }
            else
            {
                _messagesLayout.Items.Add(messagePanel);
            }
        }



        /// <summary>
        /// Builds one of two layouts, depending on _isLicenseVerified at call time: a license form
        /// with a sign-up pitch, or the chat screen with its message area, question box, Ask and
        /// Report buttons, spinner and FAQ list. Only the licensed branch creates _messagesLayout,
        /// _atriaChatBox, the two buttons and _loadingSpinner, so code that uses them relies on the
        /// license gate in the handlers.
        /// </summary>
        private Control CreateChatScreen()
        {
            var mainLayout = new DynamicLayout
            {
                DefaultPadding = new Padding(10),
                DefaultSpacing = new Size(10, 20)
            };

            // The unlicensed branch returns early with its own Scrollable and never reaches the
            // chat controls below.
            if (!_isLicenseVerified)
            {
                // Add license input fields directly
                mainLayout.AddRow(new Control[] {
            new Label {
                Text = "Enter License Key to Access Research Features",
                Font = new Font(SystemFont.Bold, 18),
                TextAlignment = TextAlignment.Center
            }
        });

                _licenseInput = new TextBox
                {
                    PlaceholderText = "Enter your license key...",
                    TextAlignment = TextAlignment.Center,
                    Width = 300
                };
                mainLayout.AddRow(_licenseInput);

                var verifyButton = new Button
                {
                    Text = "Verify License",
                    Width = 200
                };
                // A successful verification rebuilds this screen through CreateChatScreen,
                // replacing this license form.
                verifyButton.Click += async (sender, e) => await HandleLicenseVerification();
                mainLayout.AddRow(verifyButton);

                // Add spacing
                mainLayout.AddRow(null);

                mainLayout.AddRow(new Control[] {
            new Label {
                Text = "Try Atria Premium for One Month Free",
                Font = new Font(SystemFont.Bold, 20),
                TextAlignment = TextAlignment.Center
            }
        });

                mainLayout.AddRow(new Control[] {
            new Label {
                Text = "Get Atria Premium To Unlock:",
                Font = new Font(SystemFont.Default, 18),
                TextAlignment = TextAlignment.Center
            }
        });

                var featureLayout = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Spacing = 10,
                    Width = 300
                };

                var features = new[]
                {
            "** Instant Code and Zoning Answers **",
            "Use Atria’s AI to quickly find relevant local building codes and zoning requirements right in your design workflow.",
            "** AI-Powered Site Insights **",
            "Ask Atria questions about your project or site and receive clear, data-driven answers to guide your design decisions.",
            "** Generate Compliance Reports **",
            "Create stakeholder-ready reports that summarize site compliance, context, and design data in just a few clicks."
        };

                foreach (var feature in features)
                {
                    featureLayout.Items.Add(new Label
                    {
                        Text = feature,
                        TextAlignment = TextAlignment.Center,
                        Wrap = WrapMode.Word,
                        Font = new Font(SystemFont.Bold, 8)
                    });
                }

                mainLayout.AddRow(featureLayout);

                var signupButton = new Button
                {
                    Text = "Try Premium for Free",
                    Width = 200
                };
                // Opens through OpenUrlSafely, so the fixed https address goes to the system
                // browser and any launch failure shows a message box.
                signupButton.Click += (sender, e) => OpenUrlSafely("https://premium-signup.example/signup");
                mainLayout.AddRow(signupButton);

                return new Scrollable { Content = mainLayout };
            }

            // Layout for when the license is verified
            mainLayout.AddRow(null);
            mainLayout.AddRow(new Control[] { new Label { Text = "Ask Atria", Font = new Font(SystemFont.Bold, 18), TextAlignment = TextAlignment.Center } });

            mainLayout.AddRow(null);
            mainLayout.AddRow(new Control[] { new Label { Text = "Ask Atria a question about code compliance", TextAlignment = TextAlignment.Center } });

            // Receives message bubbles from AddMessage in the order they arrive.
            _messagesLayout = new StackLayout
            {
                Padding = new Padding(10),
                Spacing = 10
            };

            mainLayout.AddRow(_messagesLayout);

            _atriaChatBox = new TextBox { Height = 100, Width = 300, PlaceholderText = "Enter your question here...", TextAlignment = TextAlignment.Center };
            // Enter submits the question directly; the handler does not set e.Handled, and
            // HandleAtriaChatSubmit clears the box afterwards.
            _atriaChatBox.KeyDown += async (sender, e) =>
            {
                if (e.Key == Keys.Enter)
                {
                    await HandleAtriaChatSubmit();
                }
            };
            mainLayout.AddRow(_atriaChatBox);

            _atriaChatSubmitButton = new Button { Text = "Ask Atria", Width = 200 };
            _atriaChatSubmitButton.Click += async (sender, e) => await HandleAtriaChatSubmit();
            mainLayout.AddRow(_atriaChatSubmitButton);

            // Sends the current question box text with a report instruction and shows the answer
            // in a dialog instead of the message list.
            _askForCodeButton = new Button { Text = "Generate Report", Width = 200 };
            _askForCodeButton.Click += async (sender, e) => await HandleCodeReviewSubmit();
            mainLayout.AddRow(_askForCodeButton);

            _loadingSpinner = new Spinner { Visible = false, Size = new Size(30, 30) };
            mainLayout.AddRow(_loadingSpinner);

            // Disclaimer about AI mistakes above the divider
            mainLayout.AddRow(null);
            mainLayout.AddRow(new Control[] { new Label { Text = "Atria can make mistakes", TextAlignment = TextAlignment.Center } });
            mainLayout.AddRow(new Control[] { new Label { Text = "Always conduct a final code review before finalizing your project.", TextAlignment = TextAlignment.Center, Wrap = WrapMode.Word } });

            var dividerLayout = new StackLayout
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items = { CreateDivider() }
            };
            mainLayout.AddRow(dividerLayout);

            // FAQ section
            var faqTitle = new Label
            {
                Text = "Frequently Asked Questions for Atria:",
                Font = new Font(SystemFont.Bold, 16),
                TextAlignment = TextAlignment.Center
            };
            mainLayout.AddRow(faqTitle);

            var faqLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Spacing = 10,
                Width = 300
            };

            var faqs = new[]
            {
        "1. What are the zoning rules for developing a mixed-use building?",
        "2. What are the guidelines for modifying a historic building?",
        "3. What are the ADA accessibility requirements for renovating a commercial space?",
        "4. What are the fire safety rules for installing sprinkler systems in a new apartment?",
        "5. What are the setbacks for this parcel?"
    };

            foreach (var faq in faqs)
            {
                faqLayout.Items.Add(new Label
                {
                    Text = faq,
                    TextAlignment = TextAlignment.Center,
                    Wrap = WrapMode.Word,
                    Font = new Font(SystemFont.Bold, 8)
                });
            }

            mainLayout.AddRow(faqLayout);
            mainLayout.AddRow(null);

            return new Scrollable { Content = mainLayout };
        }
/// <summary>
/// Reads the typed key and checks it with VerifyLicense. On success it records the flag, stores the
/// key with SecureApiKeyManager under the same name CreateLayout reads at startup, and swaps the
/// license form for the chat screen. An empty box warns without a network call, and a rejected key
/// shows an error and leaves the form in place.
/// </summary>
private async Task HandleLicenseVerification()
{
           if (string.IsNullOrWhiteSpace(_licenseInput.Text))
        {
            MessageBox.Show("Please enter a license key.", "License Required",
                MessageBoxButtons.OK, MessageBoxType.Warning);
            return;
        }

        // The key is trimmed before it is sent and stored, so leading or trailing spaces are never
        // part of it.
        _licenseKey = _licenseInput.Text.Trim();
    
    try
    {
        bool isValid = await VerifyLicense(_licenseKey);
        
        if (isValid)
        {
            _isLicenseVerified = true;
            MessageBox.Show("License verified successfully!", "Success", 
                MessageBoxButtons.OK, MessageBoxType.Information);
                            SecureApiKeyManager.SetKey("LicenseKey", _licenseKey);

            // The rebuild is needed because the current chat screen was made by the unlicensed
            // branch; the navbar lambda reads _chatScreen at click time and picks up the new one.
            _chatScreen = CreateChatScreen();
            SwitchToScreen(_chatScreen);
        }
        else
        {
            MessageBox.Show("Invalid license key. Please try again.", "License Error", 
                MessageBoxButtons.OK, MessageBoxType.Error);
        }
    }
    catch (Exception ex)
    {
        MessageBox.Show($"Error verifying license: {ex.Message}",
            "License Error", MessageBoxButtons.OK, MessageBoxType.Error);
    }
}
        #endregion


/// <summary>
/// Shows one screen in _contentArea and disables the nav button for the screen now shown, leaving
/// the other one clickable. Screens are kept and reused, so switching back finds them as they were
/// left.
/// </summary>
private void SwitchToScreen(Control screen)
{
    _contentArea.Items.Clear();
    _contentArea.Items.Add(screen);
    
    _addressNavButton.Enabled = screen != _addressScreen;
    _chatNavButton.Enabled = screen != _chatScreen;
}

/// <summary>
/// Builds a chat-completions request from a system prompt holding the first parcel's data and the
/// project type, plus the last ten history entries, then posts it and returns the first choice's
/// message content. The question joins history before sending and the reply after parsing, so a
/// failed call leaves the question in history without a reply. A non-success status throws with the
/// status code.
/// </summary>
private async Task<string?> MakeApiCall(string question, ParcelZoningInfo parcelZoningInfo)
{
    string parcelDataString = "No parcel data available.";
    if (parcelZoningInfo != null)
    {
        // Only the first parcel is described, and the zoning fields fall back to N/A when
        // ZoningInfo or its values are null.
        var parcel = parcelZoningInfo.Parcels.FirstOrDefault();
        var zoning = parcelZoningInfo.ZoningInfo;
        
        if (parcel != null)
        {
            parcelDataString = $@"
                    Parcel Data:
                    Address: {parcel.SiteAddress}
                    City: {parcel.City}
                    Parcel ID: {parcel.PARID}
                    Area: {parcel.ParcelArea} sq ft
                    Dimensions: {parcel.ParcelDimensions}
                    Zoning District: {zoning?.ZoningDistrict ?? "N/A"}
                    Zoning Description: {zoning?.ZoningDescription ?? "N/A"}
                    ";
        }
    }

    // Add new user message to history
    _conversationHistory.Add(new ConversationEntry { Role = "user", Content = question });

    // Prepare messages array with system prompt and conversation history
    var messages = new List<object>
    {
        new
{
    role = "system",
    content = $"You are an AI assistant to architects and engineers that is an expert in building code and all related regulations. Always provide references to your sources with a hyperlink if possible. If you provide a footnote, please include your data source in the footer. If given a question pertaining to a specific parcel, use the provided parcel data and do not use other sources unless necessary. If not given a question related to a specific parcel, do not return any response related to that parcel. If you are able to provide hyperlinks to sources outside of your given context that could also be useful pertaining to the given question, please do so. Here is the parcel data for the current query: {parcelDataString}. Also, keep in mind specific project details if they are provided: {_selectedProjectType}. Please refer to conversation history and keep that in mind when responding."
}

    };

// Add last 5 messages from conversation history
var historyCount = _conversationHistory.Count;
// The window counts entries, not exchanges, and includes the question just added: with 13 entries
// it starts at 3 and sends entries 3 through 12, the last one being the new question.
var startIndex = Math.Max(0, historyCount - 10); // 5 messages * 2 (user messages + assistant responses)
for (int i = startIndex; i < historyCount; i++)
{
    var entry = _conversationHistory[i];
    messages.Add(new
    {
        role = entry.Role,
        content = entry.Content
    });
}

// Serialised with Newtonsoft as model plus messages, and the anonymous property names become the
// JSON keys exactly as written.
var requestBody = new
{
    model = "gpt-4o",
    messages = messages.ToArray()
};

    var jsonContent = JsonConvert.SerializeObject(requestBody);
    var content = new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json");

    // The endpoint comes from ATRIA_CHAT_URL when that is set and otherwise from the built-in
    // address; the client's default bearer header authenticates the call.
    var response = await _httpClient.PostAsync(Environment.GetEnvironmentVariable("ATRIA_CHAT_URL") ?? "https://your-app-id.sid.ai/chat/completions", content);
    string responseString = await response.Content.ReadAsStringAsync();

    // The body is read before the status check, but only the status code goes into the exception
    // message.
    if (!response.IsSuccessStatusCode)
    {
        throw new Exception($"API call failed: {response.StatusCode}");
    }

    var responseJson = JObject.Parse(responseString);

// Extract the assistant message from the response
var assistantResponse = responseJson["choices"][0]["message"]["content"].ToString();

// Add the assistant response to the conversation history
_conversationHistory.Add(new ConversationEntry { Role = "assistant", Content = assistantResponse });

return assistantResponse;

}



/// <summary>
/// Checks, in this order, the license, a resolved address with parcel data and a non-empty
/// question, and warns about the first that fails. It then echoes the question as a bubble, clears
/// the box, awaits MakeApiCall and adds the reply bubble.
/// </summary>
private async Task HandleAtriaChatSubmit()
{
    if (!_isLicenseVerified)
    {
        MessageBox.Show("Please verify your license to use this feature.",
            "License Required", MessageBoxButtons.OK, MessageBoxType.Warning);
        return;
    }

    // Requires both a candidate and at least one parcel entry; after a failed lookup both are
    // null, so this catches a selection that did not resolve.
    if (_selectedCandidate == null || _parcelZoningInfo == null || !_parcelZoningInfo.Any())
    {
        MessageBox.Show("Please select a valid address before submitting.", "Address Required", MessageBoxButtons.OK, MessageBoxType.Warning);
        return;
    }

    // Only an exactly empty string is rejected; whitespace-only text is sent.
    if(_atriaChatBox == null || _atriaChatBox.Text == ""){
        MessageBox.Show("Please input a question or comment.", "Input required", MessageBoxButtons.OK, MessageBoxType.Warning);
        return;
    }

    // The submit button stays disabled and the spinner visible until the finally block restores
    // them, on success or failure.
    _atriaChatSubmitButton.Enabled = false;
    _loadingSpinner.Visible = true;

    try
    {
        // The text is captured before the box is cleared, so the bubble and the request carry the
        // same question.
        string userMessage = _atriaChatBox.Text;

        // Add user's message
        AddMessage(userMessage, true);
        _atriaChatBox.Text = "";

        // Call the API
        var response = await MakeApiCall(userMessage, _parcelZoningInfo.First());
        
        // Add the API response
        AddMessage(response, false);
    }
    catch (Exception ex)
    {
        MessageBox.Show($"Error: {ex.Message}", "API Error", MessageBoxButtons.OK, MessageBoxType.Error);
        // After the generic error box, two exact message texts, one for the default 100-second
        // HttpClient timeout and one for a DNS failure, add a second box with a network hint. Any
        // other wording gets only the generic box.
        if($"Error: {ex.Message}" == "Error: The request was canceled due to the configured HttpClient.Timeout of 100 seconds elapsing."){
            MessageBox.Show("Error: Time-out, please check your network connection.", MessageBoxType.Information);
        }
                if($"Error: {ex.Message}" == "Error: nodename nor servname provided, or not known (DNS Error: 443)"){
            MessageBox.Show("Error: Network error - check your network connection.", MessageBoxType.Information);
        }
    }
    finally
    {
        _atriaChatSubmitButton.Enabled = true;
        _loadingSpinner.Visible = false;
    }
}

/// <summary>
/// Makes the same license and address checks as the chat submit but has no empty-text check. The
/// question box text, possibly empty, gets a report instruction appended, and the reply opens in a
/// modal ResponseDialog instead of the message list. The box is not cleared, and the exchange still
/// enters the conversation history.
/// </summary>
private async Task HandleCodeReviewSubmit()
{
    if (!_isLicenseVerified)
    {
        MessageBox.Show("Please verify your license to use this feature.",
            "License Required", MessageBoxButtons.OK, MessageBoxType.Warning);
        return;
    }

    if (_selectedCandidate == null || _parcelZoningInfo == null || !_parcelZoningInfo.Any())
    {
        MessageBox.Show("Please select a valid address before submitting.", "Address Required", MessageBoxButtons.OK, MessageBoxType.Warning);
        return;
    }

    _askForCodeButton!.Enabled = false;
    _loadingSpinner!.Visible = true;

    try
    {
        string modifiedQuestion = _atriaChatBox.Text + " Present your answer as a report for a stakeholder.";
        var response = await MakeApiCall(modifiedQuestion, _parcelZoningInfo.First());

        // Invoke puts the dialog on the UI thread.
        Application.Instance.Invoke(() =>
        {
            var responseDialog = new ResponseDialog(response); // Markdown converted in ResponseDialog
            responseDialog.ShowModal(this);
        });
    }
    catch (Exception ex)
    {
        MessageBox.Show($"Error: {ex.Message}", "API Error", MessageBoxButtons.OK, MessageBoxType.Error);
    }
    finally
    {
        _askForCodeButton.Enabled = true;
        _loadingSpinner.Visible = false;
    }
}

        /// <summary>
        /// A one-pixel grey line, 280 wide, that separates sections.
        /// </summary>
        private Control CreateDivider()
        {
            return new Panel
            {
                BackgroundColor = Colors.Gray,
                Height = 1,
                Width = 280
            };
        }

        /// <summary>
        /// Loads a manifest resource by its full name. A name not present in the assembly gives
        /// null instead of throwing.
        /// </summary>
        private Image? GetEmbeddedImage(string resourceName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream? stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                return new Bitmap(stream);
            }
        }

        /// <summary>
        /// Writes the parcel and zoning summary into _addressResultLabel in a small grey monospace
        /// font. It uses the first parcel whose area and dimensions are both non-blank, adds the
        /// zoning district and description or a not-available line, and adds the project type when
        /// one is set.
        /// </summary>
        private async void DisplayParcelInfo(ParcelZoningInfo parcelZoningInfo)
        {
            // Initial null checks
            if (parcelZoningInfo == null || parcelZoningInfo.Parcels == null || !parcelZoningInfo.Parcels.Any())
            {
                Debug.WriteLine("No valid parcel information available.");
                _addressResultLabel.Text = "No parcel information available.";
                _addressResultLabel.TextAlignment = TextAlignment.Center;
                return;
            }

            // Validate the specific parcel data
            var selectedParcel = parcelZoningInfo.Parcels.FirstOrDefault(p =>
                p != null &&
                !string.IsNullOrWhiteSpace(p.ParcelArea) &&
                !string.IsNullOrWhiteSpace(p.ParcelDimensions));

            // No parcel passed the filter above: every entry was null or lacked an area or
            // dimensions.
            if (selectedParcel == null)
            {
                Debug.WriteLine("No valid parcel found.");
                _addressResultLabel.Text = "No valid parcel information available.";
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("Parcel Information:");
            sb.AppendLine("-------------------");
            sb.AppendLine($"Address: {selectedParcel.SiteAddress ?? "N/A"}");
            sb.AppendLine($"City: {selectedParcel.City ?? "N/A"}");
            sb.AppendLine($"Parcel ID: {selectedParcel.PARID ?? "N/A"}");
            sb.AppendLine($"Area: {FormatSquareFeet(selectedParcel.ParcelArea)}");
            sb.AppendLine($"Dimensions: {selectedParcel.ParcelDimensions ?? "Not available"}");
            sb.AppendLine();

            // Safely handle zoning info
            sb.AppendLine("Zoning Information:");
            sb.AppendLine("-------------------");
            if (parcelZoningInfo.ZoningInfo != null)
            {
                sb.AppendLine($"District: {parcelZoningInfo.ZoningInfo.ZoningDistrict ?? "N/A"}");
                sb.AppendLine($"Description: {parcelZoningInfo.ZoningInfo.ZoningDescription ?? "N/A"}");
            }
            else
            {
                Debug.WriteLine("ZoningInfo is null.");
                sb.AppendLine("Zoning Information: Not available");
            }

            // The project type appears only if it was chosen before this summary was built;
            // choosing one later does not rewrite the label.
            if (_selectedProjectType != null)
            {
                sb.AppendLine();
                sb.AppendLine("Project Details:");
                sb.AppendLine("-------------------");
                sb.AppendLine($"Project Type: {_selectedProjectType}");
            }

            if (_selectedProjectType != null)
            {
                try
                {
                    int radiusFeet = 100;
                    parcelZoningInfo = await _geocodingService.GetParcelZoningInfoAsync(
                        _selectedCandidate.Location.X,
                        _selectedCandidate.Location.Y,
                        radiusFeet
                    );
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Error refetching parcel info: {ex.Message}");
                }
            }

            // Formatting is applied after the text, and Width 200 narrows the label from the 300
            // it was created with.
            _addressResultLabel.Text = sb.ToString();
            _addressResultLabel.Font = new Font(FontFamilies.Monospace, 10);
            _addressResultLabel.TextColor = Colors.Gray;
            _addressResultLabel.Width = 200;
            _addressResultLabel.TextAlignment = TextAlignment.Center;
        }

        private string FormatSquareFeet(string areaStr)
        {
            // The service writes "." as the decimal separator and "," between thousands; the
            // area then shows in the current culture, "1234.5" as "1,234.50 sq ft" in English.
            // Anything unparsable, including null, shows "Not available".
            if (double.TryParse(areaStr, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var area))
            {
                return $"{area:N2} sq ft";
            }
            return "Not available";
        }

        #region IPanel Implementation
        /// <summary>
        /// The panel hooks are empty, so showing, hiding or closing the panel leaves all state in
        /// place.
        /// </summary>
        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
        {
        }

        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
        {
        }

        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
        {
        }

        /// <summary>
        /// A spinner drawn in code: a UI timer advances a rotation angle and invalidates the
        /// control, and OnPaint draws eight spokes from the centre with fading opacity. The timer
        /// runs only while the control is loaded.
        /// </summary>
        public class Spinner : Drawable
        {
            private readonly UITimer _timer;
            private float _angle;

            public Spinner()
            {
                Size = new Size(30, 30);
                // The interval is in seconds: 0.05 gives 20 ticks a second, and at 10 degrees a
                // tick a full turn takes 1.8 seconds.
                _timer = new UITimer { Interval = 0.05 };
                _timer.Elapsed += (sender, e) =>
                {
                    _angle += 10;
                    // Resets to 0 at 360, so the angle stays between 0 and 350.
                    if (_angle >= 360) _angle = 0;
                    Invalidate(); // Redraw the spinner
                };
            }

            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);
                _timer.Start();
            }

            protected override void OnUnLoad(EventArgs e)
            {
                base.OnUnLoad(e);
                _timer.Stop();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var graphics = e.Graphics;
                var rect = new RectangleF(0, 0, Width, Height);
                var center = new PointF(rect.Width / 2, rect.Height / 2);
                // Two pixels in from the smaller half-side: a 30 by 30 control gives spokes 13
                // long.
                var radius = Math.Min(rect.Width, rect.Height) / 2 - 2;

                // Drawing a smoother spinner
                for (int i = 0; i < 8; i++)
                {
                    // Spokes sit 45 degrees apart and are converted to radians for Math.Cos and
                    // Math.Sin.
                    var angle = (_angle + i * 45) * Math.PI / 180.0;
                    // Alpha falls by 0.1 per spoke, from 1.0 on the first spoke to 0.3 on the
                    // eighth.
                    var color = new Color(1f, 1f, 1f, 1f - (i * 0.1f)); // Fading white
                    using var pen = new Pen(color, 2);
                    var p = new PointF(
                        (float)(center.X + radius * Math.Cos(angle)),
                        (float)(center.Y + radius * Math.Sin(angle))
                    );
                    graphics.DrawLine(pen, center, p);
                }
            }
        }
        #endregion
        /// <summary>
        /// Modal dialog that shows a reply as HTML in a WebView above a Close button. Links in the
        /// page are rerouted: an injected script turns each anchor click into an openlink:
        /// navigation, and DocumentLoading cancels it and hands the decoded URL to OpenUrlSafely.
        /// As a result, links open in the system browser while the dialog page stays where it is.
        /// </summary>
        public class ResponseDialog : Dialog
        {
            private WebView webView;

            public ResponseDialog(string markdownResponse)
            {
                Title = "Atria Response";
                Size = new Size(800, 600);

                string htmlVersion = ConvertSimpleMarkdownToHtml(markdownResponse);

                webView = new WebView();
                // The link script navigates to openlink:<encoded URL>; that URL opens in the browser.
                webView.DocumentLoading += (sender, e) =>
                {
                    // Matches only the openlink scheme, so other navigations, including the page's
                    // own load, go ahead. The prefix is stripped from the original string and the
                    // rest is unescaped, reversing the script's encodeURIComponent.
                    if (e.Uri?.Scheme == "openlink")
                    {
                        e.Cancel = true;
                        OpenUrlSafely(Uri.UnescapeDataString(e.Uri.OriginalString.Substring("openlink:".Length)));
                    }
                };
                webView.LoadHtml(htmlVersion);

                var closeButton = new Button { Text = "Close" };
                closeButton.Click += (sender, e) => Close();

                var layout = new TableLayout
                {
                    Padding = new Padding(10),
                    Spacing = new Size(5, 5),
                    Rows =
            {
                new TableRow(new TableCell(webView)) { ScaleHeight = true },
                new TableRow(new TableCell(closeButton))
            }
                };

                Content = layout;
            }

            /// <summary>
            /// The load handler is attached here, after the dialog has loaded; the script it
            /// injects is what sends link clicks to the openlink route.
            /// </summary>
            protected override void OnLoadComplete(EventArgs e)
            {
                base.OnLoadComplete(e);

                webView.DocumentLoaded += WebView_DocumentLoaded;
            }
/// <summary>
/// Adds one click listener on the body that walks up from the clicked element to the nearest
/// anchor, suppresses the normal navigation, and navigates to openlink: plus the encoded href. It
/// runs on each DocumentLoaded, so each loaded page gets its own listener.
/// </summary>
private void WebView_DocumentLoaded(object sender, WebViewLoadedEventArgs e)
{
    // Inject only the link handler script (no MathJax needed here)
    string script = @"
                    document.body.addEventListener('click', function(e) {
                        var target = e.target;
                        while (target) {
                            if (target.tagName === 'A') {
                                e.preventDefault();
                                window.location.href = 'openlink:' + encodeURIComponent(target.href);
                                return;
                            }
                            target = target.parentElement;
                        }
                    });
                ";
    webView.ExecuteScript(script);
}



            private string ConvertSimpleMarkdownToHtml(string markdown)
            {
                // Turns a small subset of markdown into a full HTML page. The text is HTML-encoded
                // first, so markup in the reply shows as text and only the tags added below are
                // live. Then come headings, bold, italics, inline code, list items, http or https
                // links, math, a p element around each remaining line not starting a math
                // container, and multi-line backtick blocks. This order matters because each later
                // pattern runs on the output of the earlier ones.
                markdown = System.Net.WebUtility.HtmlEncode(markdown);

                // Each heading pattern needs the hashes followed by a space at the start of a
                // line, so "##### Notes" becomes an h5 heading while "#Notes" is left as text.
                markdown = System.Text.RegularExpressions.Regex.Replace(markdown, @"^##### (.*?)\s*$", "<h5>$1</h5>", System.Text.RegularExpressions.RegexOptions.Multiline);

                markdown = System.Text.RegularExpressions.Regex.Replace(markdown, @"^#### (.*?)\s*$", "<h4>$1</h4>", System.Text.RegularExpressions.RegexOptions.Multiline);
                markdown = System.Text.RegularExpressions.Regex.Replace(markdown, @"^### (.*?)\s*$", "<h3>$1</h3>", System.Text.RegularExpressions.RegexOptions.Multiline);
                markdown = System.Text.RegularExpressions.Regex.Replace(markdown, @"^## (.*?)\s*$", "<h2>$1</h2>", System.Text.RegularExpressions.RegexOptions.Multiline);
                markdown = System.Text.RegularExpressions.Regex.Replace(markdown, @"^# (.*?)\s*$", "<h1>$1</h1>", System.Text.RegularExpressions.RegexOptions.Multiline);

                // Bold must run before italics; otherwise the single-star pattern would read
                // "**a**" as two empty emphasis pairs around a.
                markdown = System.Text.RegularExpressions.Regex.Replace(markdown, @"\*\*(.*?)\*\*", "<strong>$1</strong>");

                markdown = System.Text.RegularExpressions.Regex.Replace(markdown, @"\*(.*?)\*", "<em>$1</em>");

                // Inline code matches backticks on one line only, because the dot does not cross
                // newlines; spans across lines are left for the block pattern near the end.
                markdown = System.Text.RegularExpressions.Regex.Replace(markdown, @"`(.*?)`", "<code>$1</code>");

                // Lines that start with -, * or + followed by whitespace become list items, and
                // the whole document is then wrapped in a single ul element, headings and
                // paragraphs included.
                markdown = System.Text.RegularExpressions.Regex.Replace(markdown, @"^\s*[-*+]\s+(.*?)\s*$", "<li>$1</li>", System.Text.RegularExpressions.RegexOptions.Multiline);
                markdown = "<ul>" + markdown + "</ul>";

                // Link targets were HTML-encoded above, so the URL is decoded before it is
                // checked. Only absolute http or https targets become anchors, keeping the
                // still-encoded URL in the attribute; any other target, such as javascript:, keeps
                // just its link text.
                markdown = System.Text.RegularExpressions.Regex.Replace(markdown, @"\[(.*?)\]\((.*?)\)", m =>
                {
                    string linkUrl = System.Net.WebUtility.HtmlDecode(m.Groups[2].Value);
                    if (Uri.TryCreate(linkUrl, UriKind.Absolute, out Uri? linkUri)
                        && (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps))
                    {
                        return "<a href=\"" + m.Groups[2].Value + "\">" + m.Groups[1].Value + "</a>";
                    }
                    return m.Groups[1].Value;
                }, System.Text.RegularExpressions.RegexOptions.Multiline);

                // Handle block math explicitly, preserving \[...\] and escaping backslashes inside math
                markdown = System.Text.RegularExpressions.Regex.Replace(markdown, @"\\\[([\s\S]*?)\\\]", m =>
                {
                    // Each backslash inside the math is doubled, so \frac{a}{b} comes out as
                    // \\frac{a}{b}, wrapped in a div with the math class and the \[ \] delimiters.
                    string math = m.Groups[1].Value.Trim();
                    // Ensure backslashes are properly escaped in the JavaScript string context
                    math = System.Text.RegularExpressions.Regex.Replace(math, @"\\", @"\\");
                    return @"<div class=""math"">\[" + math + @"\]</div>";
                }, System.Text.RegularExpressions.RegexOptions.Singleline);

                // Handle inline math explicitly, preserving \(...\) and escaping backslashes inside math
                markdown = System.Text.RegularExpressions.Regex.Replace(markdown, @"\\\((.*?)\\\)", m =>
                {
                    // Inline math between \( and \) is treated the same way but wrapped in a span;
                    // with Singleline, a match may also span lines.
                    string math = m.Groups[1].Value.Trim();
                    // Ensure backslashes are properly escaped in the JavaScript string context
                    math = System.Text.RegularExpressions.Regex.Replace(math, @"\\", @"\\");
                    return @"<span class=""math"">\(" + math + @"\)</span>";
                }, System.Text.RegularExpressions.RegexOptions.Singleline);

                // Process other paragraphs, ensuring these don't interfere with math blocks
                markdown = System.Text.RegularExpressions.Regex.Replace(markdown, @"^(?!<div class=""math"">)(?!<span class=""math"">)(?!<\/div>)(?!<\/span>)\s*(.+?)\s*$", "<p>$1</p>", System.Text.RegularExpressions.RegexOptions.Multiline);

                // Match ASCII art blocks and wrap them properly with <pre> tags
                markdown = System.Text.RegularExpressions.Regex.Replace(markdown, @"(`[\s\S]*?`)", m =>
                {
                    // Backtick pairs still present, typically ones spanning lines, become pre
                    // blocks: the backticks are trimmed, spaces become &nbsp; and newlines become
                    // <br>.
                    string asciiArt = m.Groups[1].Value;
                    // Remove backticks and preserve internal structure
                    asciiArt = asciiArt.Trim('`');
                    // Preserve spaces and newlines
                    asciiArt = asciiArt.Replace(" ", "&nbsp;");
                    asciiArt = asciiArt.Replace("\n", "<br>");
                    return "<pre class='ascii-art'>" + asciiArt + "</pre>";
                }, System.Text.RegularExpressions.RegexOptions.Singleline);

                // Wraps the converted body in a page with inline styles and a MathJax script
                // loaded from a CDN, configured for \( \) inline math and \[ \] display math, so
                // the dialog needs network access to typeset math.
                return @"
<!DOCTYPE html>
<html>
<head>
    <style>
        body {
            font-family: Helvetica, sans-serif;
            line-height: 1.6;
            color: #333;
            max-width: 800px;
            margin: 0 auto;
            padding: 20px;
            background-color: #D3D3D3;
        }
        h1, h2, h3, h4, h5 {
            margin-top: 24px;
            margin-bottom: 16px;
            font-weight: 600;
            line-height: 1.25;
        }
        code {
            background-color: #f6f8fa;
            border-radius: 3px;
            font-size: 85%;
            margin: 0;
            padding: 0.2em 0.4em;
        }
        .math {
            font-style: italic;
            overflow-x: auto;
            max-width: 100%;
        }
        .ascii-art {
            font-family: 'Courier New', Courier, monospace;
            white-space: pre;
            line-height: 1.2;
            background-color: #f8f8f8;
            padding: 15px;
            border-radius: 8px;
            overflow-x: auto;
            font-size: 13px;
            color: #333;
            border: 1px solid #e0e0e0;
            box-shadow: 0 2px 4px rgba(0,0,0,0.05);
            margin: 20px 0;
            max-width: 100%;
        }
        a {
            color: #0366d6;
            text-decoration: none;
        }
        a:hover {
            text-decoration: underline;
        }
    </style>
    <script src=""https://cdnjs.cloudflare.com/ajax/libs/mathjax/2.7.5/MathJax.js?config=TeX-MML-AM_CHTML""></script>
    <script type=""text/x-mathjax-config"">
        MathJax.Hub.Config({
            tex2jax: {
                inlineMath: [['\\(','\\)']],
                displayMath: [['\\[','\\]']],
                processEscapes: true
            },
            CommonHTML: { linebreaks: { automatic: true } }
        });
    </script>
</head>
<body>
    " + markdown + @"
</body>
</html>";
            }
        }
    }
}
