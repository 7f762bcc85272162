/*
 * Renders the printable booking confirmation slip for one ReservationBooking model as HTML.
 * ExecuteAsync first awaits the injected DevConfigService for the header's group name, Hindi name,
 * address and phone, and falls back to fixed text or empty strings. It then writes the markup top
 * to bottom: header and booking reference, category and status, guest and date details, the
 * optional protocol, hall and room sections, the money table, remarks and signature lines. One
 * anchor tag helper builds the link back to the Index action inside a Begin/run/End scope. A
 * print-only stylesheet hides the rest of the page, so window.print() outputs just the slip.
 */
namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using DALRONO.Core.Entities;
    using DALRONO.Core.Interfaces;

    /// <summary>
    /// The Identifier metadata ties this class to the view path
    /// /Views/Reservation/Confirmation.cshtml, which is how the view engine finds it when the
    /// Reservation controller returns the Confirmation view.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Reservation/Confirmation.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Reservation_Confirmation : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<DALRONO.Core.Entities.ReservationBooking>
    {
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-action", "Index", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The class value is wrapped in HtmlString so it is emitted as given and not encoded
        /// again; it is passed through to the rendered anchor unchanged.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("btn btn-outline-secondary"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Holds the tag helper element that is currently open; Begin sets it and End restores the
        /// outer one, so it is only valid between those two calls.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// One runner per page instance executes every tag helper added to the execution context.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// Starts as null and is created on first use by the property below, so a render that never
        /// reaches a tag helper never allocates a scope manager.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// The scope manager is handed the page's Start/EndTagHelperWritingScope so that child
        /// content of a tag helper is captured into a buffer and not written straight to the
        /// response.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // Lazy creation: the first access builds the manager and later accesses reuse it,
                // keeping one Begin/End stack for the whole page.
                if (this.__backed__tagHelperScopeManager == null)
                {
                    this.__backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return this.__backed__tagHelperScopeManager;
            }
        }
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// The whole body runs in one pass and writes straight to the page output, so the order of
        /// the Write calls is the order of the HTML. The only awaited points are the config lookup,
        /// the tag helper run and its child content.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // ViewData is shared with the layout and any partials rendered for this request, so
            // the title set here is readable there.
            ViewData["Title"] = "Booking Confirmation & Slip";

    // dev may be null; every read below uses dev?. so that a null config falls through to the
    // fallbacks rather than throwing.
    var dev = await DevConfigService.GetConfigAsync();
    // Null, empty or whitespace-only config names all select the fixed fallback, so the header
    // title is never blank.
    var groupName = !string.IsNullOrWhiteSpace(dev?.GroupName) ? dev.GroupName : "Example Guest House, Riverside";
    var groupNameHindi = !string.IsNullOrWhiteSpace(dev?.GroupNameHindi) ? dev.GroupNameHindi : "उदाहरण अतिथि भवन, नदीपुर";
    var groupAddress = !string.IsNullOrWhiteSpace(dev?.GroupAddress) ? dev.GroupAddress : "";
    var contactNumber = !string.IsNullOrWhiteSpace(dev?.ContactNumber) ? dev.ContactNumber : "";

            WriteLiteral("\n<div");
            WriteLiteral(" class=\"container py-4\"");
            WriteLiteral(">\n    <div");
            WriteLiteral(" class=\"row justify-content-center\"");
            WriteLiteral(">\n        <div");
            WriteLiteral(" class=\"col-lg-8\"");
            WriteLiteral(">\n            <div");
            WriteLiteral(" class=\"card shadow-sm border-0 p-4\"");
            WriteLiteral(" id=\"printableConfirmationSlip\">\n                <!-- Header -->\n                <div");
            WriteLiteral(" class=\"text-center border-bottom pb-3 mb-3\"");
            WriteLiteral(">\n                    <h3");
            WriteLiteral(" class=\"fw-bold mb-1 text-uppercase\"");
            WriteLiteral(">");
                                                                  // Write HTML-encodes its argument, so config and
                                                                  // model text cannot inject markup; the fixed markup
                                                                  // around it goes out unencoded through WriteLiteral.
                                                                  Write(groupName);
            WriteLiteral("</h3>\n");
 if (!string.IsNullOrWhiteSpace(groupNameHindi))
    {
            WriteLiteral("                        <div");
            WriteLiteral(" class=\"fw-semibold text-secondary fs-5\"");
            WriteLiteral(">");
                                                                                                Write(groupNameHindi);
            WriteLiteral("</div>\n");
    }
                         // The contact line is written only if at least one of address or phone
                         // has text; the three Writes inside then assemble it piece by piece.
                         if (!string.IsNullOrWhiteSpace(groupAddress) || !string.IsNullOrWhiteSpace(contactNumber))
                        {
            WriteLiteral("                        <div");
            WriteLiteral(" class=\"text-muted small\"");
            WriteLiteral(">\n                            ");
                           Write(!string.IsNullOrWhiteSpace(groupAddress) ? groupAddress : "");
            WriteLiteral("\n                            ");
                           // The separator appears only when both parts exist. Address "A" with
                           // phone "" prints just "A"; with phone "9" it prints "A | Phone: 9";
                           // with only the phone it prints "Phone: 9".
                           Write(!string.IsNullOrWhiteSpace(groupAddress) && !string.IsNullOrWhiteSpace(contactNumber) ? " | " : "");
            WriteLiteral("\n                            ");
                           Write(!string.IsNullOrWhiteSpace(contactNumber) ? "Phone: " + contactNumber : "");
            WriteLiteral("\n                        </div>\n");
                        }
            WriteLiteral("                    <div");
            WriteLiteral(" class=\"text-muted small mt-1\"");
            WriteLiteral(">Advance Reservation & Official Booking Confirmation Slip</div>\n" +
                    "                    <div");
            WriteLiteral(" class=\"small fw-semibold mt-1 text-primary\"");
            WriteLiteral(">Booking Ref: ");
                                                                 // BookingNumberFormatted is read from the model as
                                                                 // is; this page does no formatting of the booking
                                                                 // number itself.
                                                                 Write(Model.BookingNumberFormatted);
            WriteLiteral("</div>\n                </div>\n\n                <!-- Categor" +
                    "y & Status Badge -->\n                <div");
            WriteLiteral(" class=\"d-flex justify-content-between align-items-center mb-3\"");
            WriteLiteral(">\n                    <span");
            WriteLiteral(" class=\"badge bg-dark px-3 py-2 fs-6\"");
            WriteLiteral(">Category: ");
                                                                        Write(Model.Category);
            WriteLiteral("</span>\n                    <span");
            WriteLiteral(" class=\"badge bg-success px-3 py-2 fs-6\"");
            WriteLiteral(">Status: ");
                                                                        // The status badge always uses the bg-success
                                                                        // colour, whatever the Status value is.
                                                                        Write(Model.Status);
            WriteLiteral("</span>\n                </div>\n\n                <!-- Bookin" +
                    "g Particulars -->\n                <div");
            WriteLiteral(" class=\"row g-3 mb-3 small\"");
            WriteLiteral(">\n                    <div");
            WriteLiteral(" class=\"col-6\"");
            WriteLiteral(">\n                        <div><strong>Organizer / Contact:</strong> ");
                                                                Write(Model.OrganizerName);
            WriteLiteral("</div>\n                        <div><strong>Mobile:</strong> ");
                                                   Write(Model.ContactNumber);
            WriteLiteral("</div>\n                        <div><strong>Event / Purpose:</strong> ");
                                                                  Write(Model.EventOrPurposeName);
            WriteLiteral("</div>\n                        <div><strong>Attendees:</strong> ");
                                                            Write(Model.ApproximateAttendees);
            WriteLiteral(" Members</div>\n");
                             if (!string.IsNullOrEmpty(Model.City))
                            {
            WriteLiteral("                            <div><strong>City / Origin:</strong> ");
                                                         Write(Model.City);
            WriteLiteral("</div>\n");
                            }
            WriteLiteral("                    </div>\n                    <div");
            WriteLiteral(" class=\"col-6 text-end\"");
            WriteLiteral(">\n                        <div><strong>Booked On:</strong> ");
                                                          // The format gives a two-digit day, the abbreviated
                                                          // month name, a four-digit year and a 12-hour time
                                                          // with an AM/PM designator. Month names and the
                                                          // designator come from the current culture.
                                                          Write(Model.BookingTimestamp.ToString("dd-MMM-yyyy hh:mm tt"));
            WriteLiteral("</div>\n                        <div><strong>Check-In Date:</strong> ");
                                                         Write(Model.CheckInDate.ToString("dd-MMM-yyyy"));
            WriteLiteral("</div>\n                        <div><strong>Check-Out Date:</strong> ");
                                                          Write(Model.CheckOutDate.ToString("dd-MMM-yyyy"));
            WriteLiteral("</div>\n                        <div><strong>Duration:</strong> ");
                                                     // TotalDays is printed as stored; it is not worked
                                                     // out from the check-in and check-out dates shown
                                                     // above it.
                                                     Write(Model.TotalDays);
            WriteLiteral(" Day(s)</div>\n                    </div>\n                </div>\n" +
                    "\n                <!-- Govt / Protocol Specifics -->\n");
                     // The protocol block is shown only for the GovernmentProtocol category, and
                     // the waiver note inside it sits within the same block. An exempt flag on a
                     // booking of any other category therefore shows nothing.
                     if (Model.Category == BookingCategory.GovernmentProtocol)
                    {
            WriteLiteral("                    <div");
            WriteLiteral(" class=\"alert alert-light border border-success-subtle mb-3 small\"");
            WriteLiteral(">\n                        <div");
            WriteLiteral(" class=\"fw-bold text-success mb-1\"");
            WriteLiteral("><i class=\"bi bi-shield-shaded me-1\"></i>Official Government Protocol Particulars:</div>\n" +
                    "                        <div><strong>Department:</strong> ");
                                                         Write(Model.GovtDepartmentName);
            WriteLiteral("</div>\n                        <div><strong>Letter / Order No:</strong> ");
                                                                Write(Model.GovtAuthorityOrderNumber);
            WriteLiteral("</div>\n                        <div><strong>Designated VIP / Officer:</stro" +
                    "ng> ");
                                                                       Write(Model.DesignatedVipName);
            WriteLiteral("</div>\n");
                             // The waiver note is text only; the money table below still prints
                             // TotalAgreedTariff and BalanceDue as stored on the model.
                             if (Model.IsTariffExemptedByGovt)
                            {
            WriteLiteral("                            <div");
            WriteLiteral(" class=\"text-warning fw-bold mt-1\"");
            WriteLiteral("><i class=\"bi bi-check-circle me-1\"></i>100% Tariff Waived by Trust / Protocol Exemption</div>\n");
                            }
            WriteLiteral("                    </div>\n");
                    }
            WriteLiteral("\n                <!-- Function Hall Details -->\n");
                     // The hall section depends only on Hall being loaded. A booking with no hall,
                     // or with a hall that was not loaded with the model, skips it.
                     if (Model.Hall != null)
                    {
            WriteLiteral("                    <div");
            WriteLiteral(" class=\"alert alert-light border border-danger-subtle mb-3 small\"");
            WriteLiteral(">\n                        <div");
            WriteLiteral(" class=\"fw-bold text-danger mb-1\"");
            WriteLiteral("><i class=\"bi bi-balloon-fill me-1\"></i>Reserved Function Hall / Parisar:</div>\n                        <" +
                    "div><strong>Hall:</strong> ");
                                          Write(Model.Hall.HallName);
            WriteLiteral(" (");
                                                                 Write(Model.Hall.Location);
            WriteLiteral(")</div>\n                        <div><strong>Capacity:</strong> ");
                                                         Write(Model.Hall.SeatingCapacity);
            WriteLiteral(" Persons | Air Conditioned: ");
                                                                                            // A bool is shown as Yes or No here and not as True
                                                                                            // or False.
                                                                                            Write(Model.Hall.HasAirConditioning ? "Yes" : "No");
            WriteLiteral("</div>\n                    </div>\n");
                    }
            WriteLiteral("\n                <!-- Allocated Rooms -->\n");
                     // Actual allocations take priority. If any exist, they are listed and the
                     // reserved quota is ignored. Only when there are none and ReservedRoomsCount
                     // is above zero is the quota message shown; with neither, no room section
                     // appears.
                     if (Model.RoomAllocations.Any())
                    {
            WriteLiteral("                    <div");
            WriteLiteral(" class=\"alert alert-light border mb-3 small\"");
            WriteLiteral(">\n                        <div");
            WriteLiteral(" class=\"fw-bold text-primary mb-1\"");
            WriteLiteral("><i class=\"bi bi-door-closed-fill me-1\"></i>Allocated Room Inventory (");
                                                  // Count is the number of allocation entries, so
                                                  // three allocations print "(3 Rooms)" even when
                                                  // ReservedRoomsCount holds a different number.
                                                  Write(Model.RoomAllocations.Count);
            WriteLiteral(" Rooms):</div>\n                        <div");
            WriteLiteral(" class=\"d-flex flex-wrap gap-2 mt-1\"");
            WriteLiteral(">\n");
                                 foreach (var alloc in Model.RoomAllocations)
                                {
            WriteLiteral("                                <span");
            WriteLiteral(" class=\"badge bg-secondary\"");
            WriteLiteral(">Room ");
                                                       // The null-conditionals keep an allocation whose
                                                       // Room or RoomType was not loaded from throwing. The
                                                       // missing number or type name is written as nothing,
                                                       // which leaves an empty "Room ()" style badge.
                                                       Write(alloc.Room?.RoomNumber);
            WriteLiteral(" (");
                                                                            Write(alloc.Room?.RoomType?.Name);
            WriteLiteral(")</span>\n");
                                }
            WriteLiteral("                        </div>\n                    </div>\n");
                    }
                    else if (Model.ReservedRoomsCount > 0)
                    {
            WriteLiteral("                    <div");
            WriteLiteral(" class=\"alert alert-light border border-warning-subtle mb-3 small\"");
            WriteLiteral(">\n                        <div");
            WriteLiteral(" class=\"fw-bold text-warning-emphasis mb-1\"");
            WriteLiteral("><i class=\"bi bi-door-open-fill me-1\"></i>Reserved Room Quota (");
                                               Write(Model.ReservedRoomsCount);
            WriteLiteral(" Room(s) Reserved):</div>\n                        <div");
            WriteLiteral(" class=\"text-dark\"");
            WriteLiteral(">\n                            <strong>");
                                   Write(Model.ReservedRoomsCount);
            WriteLiteral(" Room(s)</strong> of category <strong>");
                                                                                       // A null PreferredRoomType falls back to the general
                                                                                       // wording, so the sentence always names a category.
                                                                                       Write(Model.PreferredRoomType?.Name ?? "General / Any Available");
            WriteLiteral("</strong> will be allotted at guest arrival/check-in.\n" +
                    "                        </div>\n" +
                    "                    </div>\n");
                    }
            WriteLiteral("\n                <!-- Financial Statement -->\n                " +
                    "<table");
            WriteLiteral(" class=\"table table-bordered table-sm my-3 align-middle\"");
            WriteLiteral(">\n                    <thead");
            WriteLiteral(" class=\"table-light\"");
            WriteLiteral(">\n                        <tr>\n                            <th>Head" +
                    " / Particulars</th>\n                            <th");
            WriteLiteral(" class=\"text-end\" style=\"width: 35%;\"");
            WriteLiteral(">Amount (₹)</th>\n" +
                    "                        </tr>\n" +
                    "                    </thead>\n" +
                    "                    <tbody>\n" +
                    "                        <tr>\n" +
                    "                            <td>Total Agreed Tariff (Rent / Package)</td>\n" +
                    "                            <td");
            WriteLiteral(" class=\"text-end fw-bold\"");
            WriteLiteral(">₹");
                                                                             // N2 gives two decimals with the culture's group
                                                                             // separator, for example 12345.5 becomes 12,345.50
                                                                             // under a culture that groups with commas. The rupee
                                                                             // sign is written as literal text just before it.
                                                                             Write(Model.TotalAgreedTariff.ToString("N2"));
            WriteLiteral("</td>\n                        </tr>\n");
                             // The deposit row appears only for a positive amount. Zero hides it,
                             // and so does a negative value.
                             if (Model.SecurityDepositPaid > 0)
                            {
            WriteLiteral("                            <tr>\n                                <td>Ref" +
                    "undable Security Deposit</td>\n                                <td");
            WriteLiteral(" class=\"text-end\"");
            WriteLiteral(">₹");
                                                                    Write(Model.SecurityDepositPaid.ToString("N2"));
            WriteLiteral("</td>\n                            </tr>\n");
                            }
            WriteLiteral("                        <tr class=\"table-success\">\n" +
                    "                            <td><strong>Advance Deposit Paid at Booking:</strong></td>\n" +
                    "                            <td");
            WriteLiteral(" class=\"text-end fw-bold text-success\"");
            WriteLiteral(">₹");
                                                                        // The advance and balance rows are always written,
                                                                        // even when their value is zero.
                                                                        Write(Model.AdvanceDepositPaid.ToString("N2"));
            WriteLiteral("</td>\n" +
                    "                        </tr>\n" +
                    "                        <tr class=\"table-light\">\n" +
                    "                            <td><strong>Balance Due at Check-In / Settlement:</strong></td>\n" +
                    "                            <td");
            WriteLiteral(" class=\"text-end fw-bold text-danger\"");
            WriteLiteral(">₹");
                                                                        Write(Model.BalanceDue.ToString("N2"));
            WriteLiteral("</td>\n                        </tr>\n                    </tbody>" +
                    "\n                </table>\n\n");
                     // Remarks is encoded by Write like every other model string, so any markup a
                     // user typed shows as text on the slip.
                     if (!string.IsNullOrEmpty(Model.Remarks))
                    {
            WriteLiteral("                    <div");
            WriteLiteral(" class=\"small text-muted mb-3\"");
            WriteLiteral(">\n                        <strong>Special Remarks:</strong> ");
                                                  Write(Model.Remarks);
            WriteLiteral("\n                    </div>\n");
                    }
            WriteLiteral("\n                <!-- Signatures -->\n                <div");
            WriteLiteral(" class=\"row mt-5 pt-3 text-center small\"");
            WriteLiteral(">\n                    <div");
            WriteLiteral(" class=\"col-6\"");
            WriteLiteral(">\n                        <div");
            WriteLiteral(" class=\"border-top pt-2 mx-4\"");
            WriteLiteral(">Guest / Organizer Signature</div>\n                    </div>\n" +
                    "                    <div");
            WriteLiteral(" class=\"col-6\"");
            WriteLiteral(">\n                        <div");
            WriteLiteral(" class=\"border-top pt-2 mx-4\"");
            WriteLiteral(">Authorized Booking Incharge</div>\n                    </div>\n" +
                    "                </div>\n\n                <!-- Print & Dashboard Act" +
                    "ion Buttons -->\n                <div");
            WriteLiteral(" class=\"mt-4 pt-3 border-top d-flex justify-content-between d-print-none\"");
            WriteLiteral(">\n                    ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "9506ff61730ece5cddfcbe21276433285d11f347949dd3b528e23c521fe14f4526216", async() => {
                WriteLiteral("\n                        <i");
                WriteLiteral(" class=\"bi bi-arrow-left me-1\"");
                WriteLiteral("></i>Back to Reservations\n                    ");
            }
            );
            // CreateTagHelper resolves a new AnchorTagHelper for this render; adding it to the
            // context is what makes RunAsync process it.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            // With Action set to Index and no controller given, the anchor helper builds an href
            // to the Index action of the current route's controller.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Action = (string)__tagHelperAttribute_0.Value;
            // asp-action is recorded as a bound tag helper attribute, so it is used to build the
            // href and is not output as an HTML attribute.
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            // The class attribute is added as a plain HTML attribute, so it passes through to the
            // final a element.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            // Running the helpers fills the Output of the execution context, including the
            // generated href, before anything is written to the page.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no helper replaced the content, the captured child content, that is the icon and
            // the back-link text, is run and used as the element body; skipping this would render
            // an empty link.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Only now does the finished anchor, with tags, attributes and content, go to the page
            // output at this position.
            Write(__tagHelperExecutionContext.Output);
            // End pops the scope and restores the outer execution context; every Begin must be
            // matched by one End, or the scope stack is left unbalanced.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n                    <button type=\"button\"");
            WriteLiteral(" class=\"btn btn-primary\"");
            // The button calls the browser's own print dialog; which part of the page prints is
            // decided by the style block written after it.
            WriteLiteral(" onclick=\"window.print()\">\n                        <i");
            WriteLiteral(" class=\"bi bi-printer-fill me-1\"");
            WriteLiteral("></i>Print Confirmation Slip\n                    </button>\n" +
                    "                </div>\n            </div>\n        </div>\n    </div>" +
                    "\n</div>\n\n<style>\n    ");
            // Under print media every element is hidden with visibility and the slip and its
            // children are made visible again. Visibility is used because a child can override a
            // hidden ancestor's visibility but not its display:none. The slip is then moved to the
            // top-left at full width so the hidden layout does not leave blank space above it.
            WriteLiteral("@media print {\n" +
                    "        body * {\n" +
                    "            visibility: hidden;\n" +
                    "        }\n" +
                    "        #printableConfirmationSlip, #printableConfirmationSlip * {\n" +
                    "            visibility: visible;\n" +
                    "        }\n" +
                    "        #printableConfirmationSlip {\n" +
                    "            position: absolute;\n" +
                    "            left: 0;\n" +
                    "            top: 0;\n" +
                    "            width: 100%;\n" +
                    "        }\n" +
                    "    }\n" +
                    "</style>\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// RazorInject properties are set by the page activator from dependency injection before
        /// ExecuteAsync runs. default! only quiets nullable warnings, and a service that is not
        /// registered fails activation.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public DALRONO.Core.Interfaces.IDeveloperConfigService DevConfigService { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public DALRONO.Core.Interfaces.ILocalizationService Loc { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// The Html helper is typed on ReservationBooking to match the page model, so
        /// expression-based helpers would bind to booking members.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<DALRONO.Core.Entities.ReservationBooking> Html { get; private set; } = default!;
    }
}
