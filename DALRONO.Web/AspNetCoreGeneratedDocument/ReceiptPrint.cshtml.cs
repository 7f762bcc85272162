/*
 * Renders a printable official receipt page for one receipt model. It first reads the developer
 * configuration to pick the header name, second-language name, address, phone and registration
 * number, using fixed text whenever a value is blank. It then writes the header, the payer and
 * payment details, a numbered line-item table, the stored total, an optional narration and the
 * signature lines. A back link is built by an anchor tag helper inside a lazily created scope
 * manager, and a button opens the browser print dialog. A print stylesheet hides everything except
 * the element with id printableReceipt, so only the receipt card prints.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    /// <summary>
    /// Ties this class to the view path it renders, so the view engine can locate it by that
    /// identifier.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Billing/ReceiptPrint.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Billing_ReceiptPrint : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<DALRONO.Core.Entities.OfficialReceipt>
    {
        /// <summary>
        /// Holds the context of the tag helper element being rendered; Begin sets it and End
        /// replaces it, so it only describes the back link between those two calls.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// Stays null until the scope manager property is first read.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // Creates the manager on first use, wiring the page's writing-scope start and end
                // methods so tag helper child content is captured in its own buffer rather than
                // written straight to the page output.
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Reused slot for the anchor helper; a fresh instance is assigned each time the back link
        /// is rendered.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        /// <summary>
        /// Static, so both attribute objects are shared by every instance of this page; with only
        /// asp-action set, the anchor helper targets the Index action of the current controller.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-action", "Index", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Wrapping the class value in HtmlString writes it into the tag as given, without encoding
        /// it again.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("btn btn-outline-secondary"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page strictly top to bottom; the configuration lookup must finish before any
        /// markup, because the header values depend on it.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = "Receipt Print";

  
    // The result may be null; the null-conditional reads below then make every value fall back.
    var dev = await DevConfigService.GetConfigAsync();
    // Whitespace-only counts as blank: a GroupName of null or "   " gives the fixed literal, while
    // "X" gives "X".
    string head = !string.IsNullOrWhiteSpace(dev?.GroupName) ? dev.GroupName : "Shanti Niwas Guest House, Riverside";
    string hindi = !string.IsNullOrWhiteSpace(dev?.GroupNameHindi) ? dev.GroupNameHindi : "शांति निवास अतिथि गृह, नदीतट";
    // Address, phone and registration fall back to empty strings, so a blank value later leaves
    // out its own part of the contact line.
    string addr = !string.IsNullOrWhiteSpace(dev?.GroupAddress) ? dev.GroupAddress : "";
    string phone = !string.IsNullOrWhiteSpace(dev?.ContactNumber) ? dev.ContactNumber : "";
    string regNo = !string.IsNullOrWhiteSpace(dev?.RegistrationNumber) ? dev.RegistrationNumber : "";

#nullable disable
            WriteLiteral(@"
<div class=""container py-4"">
    <div class=""row justify-content-center"">
        <div class=""col-lg-7"">
            <div class=""card shadow-sm border-0 p-4"" id=""printableReceipt"">
                <!-- Header -->
                <div class=""text-center border-bottom pb-3 mb-3"">
                    <h3 class=""fw-bold mb-1 text-uppercase"">");
#nullable restore
                                                       Write(head);

#nullable disable
            WriteLiteral("</h3>\n");
#nullable restore
                    // Because hindi falls back to a non-blank literal, this check holds in every
                    // case as the code stands.
                    if (!string.IsNullOrWhiteSpace(hindi))
                    {

#nullable disable
            WriteLiteral("                        <div class=\"fw-semibold text-secondary fs-5\">");
#nullable restore
                                                               Write(hindi);

#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
                    }

#nullable disable
#nullable restore
                     // The contact block is written only when at least one of the three values is
                     // non-blank; worked case: addr "A", phone "9", regNo "" writes "A", " | ",
                     // "Phone: 9" and nothing for registration.
                     if (!string.IsNullOrWhiteSpace(addr) || !string.IsNullOrWhiteSpace(phone) || !string.IsNullOrWhiteSpace(regNo))
                    {

#nullable disable
            WriteLiteral("                        <div class=\"text-muted small\">\n                            ");
#nullable restore
                       Write(!string.IsNullOrWhiteSpace(addr) ? addr : "");

#nullable disable
            WriteLiteral("\n                            ");
#nullable restore
                       // The separator appears only when both the address and the phone are
                       // present, so a lone phone gets no leading bar.
                       Write(!string.IsNullOrWhiteSpace(addr) && !string.IsNullOrWhiteSpace(phone) ? " | " : "");

#nullable disable
            WriteLiteral("\n                            ");
#nullable restore
                       Write(!string.IsNullOrWhiteSpace(phone) ? "Phone: " + phone : "");

#nullable disable
            WriteLiteral("\n                            ");
#nullable restore
                       // The registration part carries its own leading separator, unlike the phone
                       // part.
                       Write(!string.IsNullOrWhiteSpace(regNo) ? " | Reg No: " + regNo : "");

#nullable disable
            WriteLiteral("\n                        </div>\n");
#nullable restore
                    }

#nullable disable
            WriteLiteral("                    <div class=\"text-muted small mt-1\">Official Revenue & Financial Transaction Receipt</div>\n                    <div class=\"small fw-semibold mt-1 text-primary\">Receipt No: ");
#nullable restore
                                                                                Write(Model.ReceiptNumberFormatted);

#nullable disable
            WriteLiteral(@"</div>
                </div>

                <!-- Metadata Row -->
                <div class=""row g-2 mb-3 small"">
                    <div class=""col-6"">
                        <div><strong>Received From:</strong> ");
#nullable restore
                                                      Write(Model.PayerName);

#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
                         // Uses IsNullOrEmpty rather than IsNullOrWhiteSpace, so a whitespace-only
                         // mobile still produces its row; the address and reference checks below
                         // behave the same way.
                         if (!string.IsNullOrEmpty(Model.PayerMobile))
                        {

#nullable disable
            WriteLiteral("                            <div><strong>Mobile:</strong> ");
#nullable restore
                                                    Write(Model.PayerMobile);

#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
                        }

#nullable disable
#nullable restore
                         if (!string.IsNullOrEmpty(Model.PayerAddress))
                        {

#nullable disable
            WriteLiteral("                            <div><strong>Address:</strong> ");
#nullable restore
                                                    Write(Model.PayerAddress);

#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
                        }

#nullable disable
            WriteLiteral(@"                    </div>
                    <div class=""col-6 text-end"">
                        <div><strong>Date:</strong> ");
#nullable restore
                                             // The month abbreviation and the AM/PM designator
                                             // come from the current culture; a time of 14:30
                                             // renders as "02:30 PM" under an English culture.
                                             Write(Model.ReceiptDate.ToString("dd-MMM-yyyy hh:mm tt"));

#nullable disable
            WriteLiteral("</div>\n                        <div><strong>Payment Mode:</strong> <span class=\"badge bg-secondary\">");
#nullable restore
                                                                                                                   Write(Model.ModeOfPayment);

#nullable disable
            WriteLiteral("</span></div>\n");
#nullable restore
                         if (!string.IsNullOrEmpty(Model.TransactionReferenceNo))
                        {

#nullable disable
            WriteLiteral("                            <div><strong>Txn Ref:</strong> ");
#nullable restore
                                                   Write(Model.TransactionReferenceNo);

#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
                        }

#nullable disable
            WriteLiteral("                        <div><strong>FY:</strong> ");
#nullable restore
                                             // If FinancialYear is null, the null-conditional
                                             // yields null and Write emits nothing, leaving the
                                             // label empty.
                                             Write(Model.FinancialYear?.YearCode);

#nullable disable
            WriteLiteral(@"</div>
                    </div>
                </div>

                <!-- Line Items Table -->
                <table class=""table table-bordered table-sm my-3 align-middle"">
                    <thead class=""table-light"">
                        <tr>
                            <th style=""width: 10%;"" class=""text-center"">S.No.</th>
                            <th style=""width: 65%;"">Particulars / Revenue Description</th>
                            <th style=""width: 25%;"" class=""text-end"">Amount (₹)</th>
                        </tr>
                    </thead>
                    <tbody>
");
#nullable restore
                          
                            // The serial counter starts at 1 and rises after each row, so the rows
                            // are numbered 1 to n in the enumeration order of LineItems.
                            int sno = 1;
                         

#nullable disable
#nullable restore
                        // An empty LineItems collection yields an empty table body, while the
                        // footer total is still shown.
                        foreach (var item in Model.LineItems)
                        {

#nullable disable
            WriteLiteral("                            <tr>\n                                <td class=\"text-center\">");
#nullable restore
                                                   Write(sno);

#nullable disable
            WriteLiteral("</td>\n                                <td>");
#nullable restore
                               Write(item.Particulars);

#nullable disable
            WriteLiteral("</td>\n                                <td class=\"text-end\">");
#nullable restore
                                                // N2 gives group separators and exactly two decimals
                                                // in the current culture; 1234.5 renders as
                                                // "1,234.50" under an English culture.
                                                Write(item.Amount.ToString("N2"));

#nullable disable
            WriteLiteral("</td>\n                            </tr>\n");
#nullable restore
                            sno++;
                        }

#nullable disable
            WriteLiteral(@"                    </tbody>
                    <tfoot class=""table-dark"">
                        <tr>
                            <th colspan=""2"" class=""text-end fs-6"">Net Total Received:</th>
                            <th class=""text-end fs-6"">₹");
#nullable restore
                                                // This view does not add up the line amounts; the
                                                // footer shows the model's TotalAmount as stored.
                                                Write(Model.TotalAmount.ToString("N2"));

#nullable disable
            WriteLiteral("</th>\n                        </tr>\n                    </tfoot>\n                </table>\n\n");
#nullable restore
                 // The narration block is omitted entirely when Narration is null or empty.
                 if (!string.IsNullOrEmpty(Model.Narration))
                {

#nullable disable
            WriteLiteral("                    <div class=\"small text-muted mb-3\">\n                        <strong>Narration / Remarks:</strong> ");
#nullable restore
                                                            Write(Model.Narration);

#nullable disable
            WriteLiteral("\n                    </div>\n");
#nullable restore
                }

#nullable disable
            // The d-print-none class on the action bar hides the back link and the print button
            // when the page is printed, while the signature lines stay visible.
            WriteLiteral(@"
                <!-- Signatures -->
                <div class=""row mt-5 pt-3 text-center small"">
                    <div class=""col-6"">
                        <div class=""border-top pt-2 mx-4"">Payer / Remitter</div>
                    </div>
                    <div class=""col-6"">
                        <div class=""border-top pt-2 mx-4"">Authorised Cashier Signature</div>
                    </div>
                </div>

                <!-- Print & Action Buttons -->
                <div class=""mt-4 pt-3 border-top d-flex justify-content-between d-print-none"">
                    ");
            // Begin pushes a new execution context for the a element; the lambda holds the icon
            // and text body and runs only if no helper supplies content itself.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "c07d4a2567aee4cb385fe06846f48dd106d5817ce33b18a837042ca721dc1cbf17493", async() => {
                WriteLiteral("\n                        <i class=\"bi bi-arrow-left me-1\"></i>Back to Receipts\n                    ");
            }
            );
            // The helper comes from the page's activator and is registered on the context so the
            // runner will process it.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            // Action must be set before RunAsync, because the helper builds the href while it
            // processes.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Action = (string)__tagHelperAttribute_0.Value;
            // The asp-action attribute is recorded as bound to the helper, whereas the class
            // attribute is added as a plain HTML attribute and copied onto the output tag.
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // When no helper replaced the content, the body lambda is executed and its output
            // becomes the link text.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // End pops this element's scope and restores the enclosing context; it must pair with
            // the earlier Begin, or later tag helpers would use the wrong context.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // The print stylesheet hides every descendant of body, then makes the receipt card and
            // its children visible again and pins the card to the top-left at full width, so the
            // printout contains only the receipt.
            WriteLiteral(@"
                    <button type=""button"" class=""btn btn-primary"" onclick=""window.print()"">
                        <i class=""bi bi-printer-fill me-1""></i>Print Receipt
                    </button>
                </div>
            </div>
        </div>
    </div>
</div>

<style>
    @media print {
        body * {
            visibility: hidden;
        }
        #printableReceipt, #printableReceipt * {
            visibility: visible;
        }
        #printableReceipt {
            position: absolute;
            left: 0;
            top: 0;
            width: 100%;
        }
    }
</style>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The view activator fills these properties before ExecuteAsync runs; default! only
        /// suppresses nullable warnings until then, and DevConfigService is the one the page body
        /// reads.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public DALRONO.Core.Interfaces.IDeveloperConfigService DevConfigService { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public DALRONO.Core.Interfaces.ILocalizationService Loc { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<DALRONO.Core.Entities.OfficialReceipt> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
