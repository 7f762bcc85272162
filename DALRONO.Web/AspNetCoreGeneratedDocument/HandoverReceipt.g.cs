#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using System;
    using System.Net.Http;
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #line default
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.Razor.TagHelpers;
#line default
#line 4 "C:\Projects\DALRONO\DALRONO.Web\Views\_ViewImports.cshtml"

#line default
#line 3 "C:\Projects\DALRONO\DALRONO.Web\Views\_ViewImports.cshtml"
using DALRONO.Core.Entities;

#line default
#line 2 "C:\Projects\DALRONO\DALRONO.Web\Views\_ViewImports.cshtml"
using DALRONO.Core.Interfaces;

#line default
#line 5 "C:\Projects\DALRONO\DALRONO.Web\Views\_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

#line default
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Shift/HandoverReceipt.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Shift_HandoverReceipt : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<DALRONO.Core.Entities.UserShift>
    {
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-action", "Index", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("btn btn-outline-secondary"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#line 3 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
  
    ViewData["Title"] = "Shift Handover Slip #" + Model.Id;

    // Resolve organization branding from configuration
    var devConfig = await DevConfigService.GetConfigAsync();
    var orgName = !string.IsNullOrWhiteSpace(devConfig?.GroupName) ? devConfig.GroupName : "Shanti Sadan Guest House";
    var orgNameHindi = !string.IsNullOrWhiteSpace(devConfig?.GroupNameHindi) ? devConfig.GroupNameHindi : "शांति सदन अतिथि गृह";
    var orgAddress = !string.IsNullOrWhiteSpace(devConfig?.GroupAddress) ? devConfig.GroupAddress : "";
    var orgContact = !string.IsNullOrWhiteSpace(devConfig?.ContactNumber) ? devConfig.ContactNumber : "";

#line default
#line hidden
            WriteLiteral("\n<div class=\"row justify-content-center\">\n    <div class=\"col-md-8\">\n        <div class=\"d-flex justify-content-between align-items-center mb-3 d-print-none\">\n            ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "ba3afc9c899d15e46393369ebb7f3ee3a622850c79b83c8d9d47d49c39835f055285", async() => {
                WriteLiteral("\n                <i class=\"bi bi-arrow-left me-1\"></i> Back to Shifts\n            ");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Action = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n            <button onclick=\"window.print();\" class=\"btn btn-primary fw-bold\">\n                <i class=\"bi bi-printer-fill me-1\"></i> Print Official Handover Slip\n            </button>\n        </div>\n\n        <div class=\"card border-0 shadow p-4 print-receipt bg-white\">\n            <!-- Slip Header -->\n            <div class=\"text-center pb-3 border-bottom border-2\">\n                <h4 class=\"fw-bold mb-0 text-uppercase\">");
#line 27 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                                   Write(orgName);

#line default
#line hidden
            WriteLiteral("</h4>\n");
            if (!string.IsNullOrWhiteSpace(orgNameHindi))
            {
                WriteLiteral("                    <div class=\"fw-semibold text-secondary\">");
                Write(orgNameHindi);
                WriteLiteral("</div>\n");
            }
            if (!string.IsNullOrWhiteSpace(orgAddress) || !string.IsNullOrWhiteSpace(orgContact))
            {
                WriteLiteral("                    <div class=\"small text-muted\">\n                        ");
                Write(!string.IsNullOrWhiteSpace(orgAddress) ? orgAddress : "");
                WriteLiteral("\n                        ");
                Write(!string.IsNullOrWhiteSpace(orgAddress) && !string.IsNullOrWhiteSpace(orgContact) ? " - " : "");
                WriteLiteral("\n                        ");
                Write(!string.IsNullOrWhiteSpace(orgContact) ? "Phone: " + orgContact : "");
                WriteLiteral("\n                    </div>\n");
            }
            WriteLiteral("                <div class=\"badge bg-dark mt-2 px-3 py-2 fs-6\">COUNTER SHIFT CASH HANDOVER SLIP</div>\n            </div>\n\n            <!-- Meta Info -->\n            <div class=\"row mt-3 mb-3 small\">\n                <div class=\"col-6\">\n                    <div><strong>Shift ID:</strong> #");
#line 38 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                             Write(Model.Id);

#line default
#line hidden
            WriteLiteral("</div>\n                    <div><strong>Terminal / Counter:</strong> ");
#line 39 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                                       Write(Model.CounterName);

#line default
#line hidden
            WriteLiteral("</div>\n                    <div><strong>Relieving Cashier:</strong> ");
#line 40 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                                       Write(Model.User?.FullName);

#line default
#line hidden
            WriteLiteral(" (");
#line 40 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                                                             Write(Model.User?.Username);

#line default
#line hidden
            WriteLiteral(")</div>\n                </div>\n                <div class=\"col-6 text-end\">\n                    <div><strong>Shift Start:</strong> ");
#line 43 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                                 Write(Model.ShiftStartTime.ToString("dd-MMM-yyyy hh:mm tt"));

#line default
#line hidden
            WriteLiteral("</div>\n                    <div><strong>Shift End:</strong> ");
#line 44 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                               Write(Model.ShiftEndTime?.ToString("dd-MMM-yyyy hh:mm tt") ?? "-");

#line default
#line hidden
            WriteLiteral("</div>\n                    <div><strong>Handed Over To:</strong> ");
#line 45 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                                  Write(Model.HandedOverToUser?.FullName ?? "Supervisor");

#line default
#line hidden
            WriteLiteral(@"</div>
                </div>
            </div>

            <!-- Collections Summary -->
            <table class=""table table-bordered table-sm mb-3"">
                <thead class=""table-light"">
                    <tr>
                        <th>Particulars / Head</th>
                        <th class=""text-end"">Amount (₹)</th>
                    </tr>
                </thead>
                <tbody>
                    <tr>
                        <td>Opening Cash Float (Float at start of shift)</td>
                        <td class=""text-end"">₹");
#line 61 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                                   Write(Model.OpeningCashFloat.ToString("N2"));

#line default
#line hidden
            WriteLiteral("</td>\n                    </tr>\n                    <tr>\n                        <td>Room Advances Collected</td>\n                        <td class=\"text-end\">₹");
#line 65 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                                   Write(Model.TotalRoomAdvanceCollected.ToString("N2"));

#line default
#line hidden
            WriteLiteral("</td>\n                    </tr>\n                    <tr>\n                        <td>Room Settlement / Checkout Bills Collected</td>\n                        <td class=\"text-end\">₹");
#line 69 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                                   Write(Model.TotalRoomSettlementCollected.ToString("N2"));

#line default
#line hidden
            WriteLiteral("</td>\n                    </tr>\n                    <tr>\n                        <td>Commercial Shop Rent Collections</td>\n                        <td class=\"text-end\">₹");
#line 73 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                                   Write(Model.TotalShopRentCollected.ToString("N2"));

#line default
#line hidden
            WriteLiteral("</td>\n                    </tr>\n                    <tr>\n                        <td>Miscellaneous Collections</td>\n                        <td class=\"text-end\">₹");
#line 77 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                                   Write(Model.TotalMiscCollected.ToString("N2"));

#line default
#line hidden
            WriteLiteral("</td>\n                    </tr>\n");
#line 79 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                     if (Model.TotalRefundsPaid > 0)
                    {

#line default
#line hidden
            WriteLiteral("                        <tr class=\"text-danger\">\n                            <td>Less: Refunds Paid during shift</td>\n                            <td class=\"text-end\">-₹");
#line 82 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                                       Write(Model.TotalRefundsPaid.ToString("N2"));

#line default
#line hidden
            WriteLiteral("</td>\n                        </tr>\n");
#line 83 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                    }

#line default
#line hidden
            WriteLiteral("                    <tr class=\"table-primary fw-bold\">\n                        <td>Total Expected Cash in Till:</td>\n                        <td class=\"text-end\">₹");
#line 86 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                                   Write(Model.ExpectedCashInDrawer.ToString("N2"));

#line default
#line hidden
            WriteLiteral(@"</td>
                    </tr>
                </tbody>
            </table>

            <!-- Physical Denomination Table -->
            <h6 class=""fw-bold mb-2"">Physical Cash Denominations Counted:</h6>
            <div class=""row"">
                <div class=""col-6"">
                    <ul class=""list-group list-group-flush small"">
                        <li class=""list-group-item d-flex justify-content-between"">
                            <span>₹ 500 × ");
#line 96 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                     Write(Model.Count500);

#line default
#line hidden
            WriteLiteral("</span>\n                            <strong>₹ ");
#line 97 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                Write((Model.Count500 * 500).ToString("N2"));

#line default
#line hidden
            WriteLiteral("</strong>\n                        </li>\n                        <li class=\"list-group-item d-flex justify-content-between\">\n                            <span>₹ 200 × ");
#line 100 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                     Write(Model.Count200);

#line default
#line hidden
            WriteLiteral("</span>\n                            <strong>₹ ");
#line 101 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                Write((Model.Count200 * 200).ToString("N2"));

#line default
#line hidden
            WriteLiteral("</strong>\n                        </li>\n                        <li class=\"list-group-item d-flex justify-content-between\">\n                            <span>₹ 100 × ");
#line 104 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                     Write(Model.Count100);

#line default
#line hidden
            WriteLiteral("</span>\n                            <strong>₹ ");
#line 105 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                Write((Model.Count100 * 100).ToString("N2"));

#line default
#line hidden
            WriteLiteral("</strong>\n                        </li>\n                        <li class=\"list-group-item d-flex justify-content-between\">\n                            <span>₹ 50 × ");
#line 108 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                    Write(Model.Count50);

#line default
#line hidden
            WriteLiteral("</span>\n                            <strong>₹ ");
#line 109 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                Write((Model.Count50 * 50).ToString("N2"));

#line default
#line hidden
            WriteLiteral("</strong>\n                        </li>\n                    </ul>\n                </div>\n                <div class=\"col-6\">\n                    <ul class=\"list-group list-group-flush small\">\n                        <li class=\"list-group-item d-flex justify-content-between\">\n                            <span>₹ 20 × ");
#line 115 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                    Write(Model.Count20);

#line default
#line hidden
            WriteLiteral("</span>\n                            <strong>₹ ");
#line 116 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                Write((Model.Count20 * 20).ToString("N2"));

#line default
#line hidden
            WriteLiteral("</strong>\n                        </li>\n                        <li class=\"list-group-item d-flex justify-content-between\">\n                            <span>₹ 10 × ");
#line 119 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                    Write(Model.Count10);

#line default
#line hidden
            WriteLiteral("</span>\n                            <strong>₹ ");
#line 120 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                Write((Model.Count10 * 10).ToString("N2"));

#line default
#line hidden
            WriteLiteral("</strong>\n                        </li>\n                        <li class=\"list-group-item d-flex justify-content-between\">\n                            <span>Coins × ");
#line 123 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                     Write(Model.CountCoins);

#line default
#line hidden
            WriteLiteral("</span>\n                            <strong>₹ ");
#line 124 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                Write(Model.CountCoins.ToString("N2"));

#line default
#line hidden
            WriteLiteral(@"</strong>
                        </li>
                        <li class=""list-group-item d-flex justify-content-between table-success fw-bold"">
                            <span>Physical Cash Total:</span>
                            <span>₹ ");
#line 127 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                               Write(Model.PhysicalCashCounted.ToString("N2"));

#line default
#line hidden
            WriteLiteral(@"</span>
                        </li>
                    </ul>
                </div>
            </div>

            <!-- Reconciliation Outcome -->
            <div");
            BeginWriteAttribute("class", " class=\"", 7856, "\"", 8005, 6);
            WriteAttributeValue("", 7864, "alert", 7864, 5, true);
#line 132 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
WriteAttributeValue(" ", 7869, Model.CashDifference == 0 ? "alert-success" : Model.CashDifference > 0 ? "alert-info" : "alert-danger", 7870, 105, false);

#line default
#line hidden
            WriteAttributeValue(" ", 7975, "text-center", 7976, 12, true);
            WriteAttributeValue(" ", 7987, "my-3", 7988, 5, true);
            WriteAttributeValue(" ", 7992, "py-2", 7993, 5, true);
            WriteAttributeValue(" ", 7997, "fw-bold", 7998, 8, true);
            EndWriteAttribute();
            WriteLiteral(">\n");
#line 134 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                 if (Model.CashDifference == 0)
                {

#line default
#line hidden
            WriteLiteral("                    <span><i class=\"bi bi-check-circle me-1\"></i> CASH DRAW RECONCILED (₹0.00 Difference)</span>\n");
#line 136 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                }
                else if (Model.CashDifference > 0)
                {

#line default
#line hidden
            WriteLiteral("                    <span><i class=\"bi bi-arrow-up-circle me-1\"></i> EXCESS CASH COLLECTED: +₹");
#line 138 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                                                                        Write(Model.CashDifference.ToString("N2"));

#line default
#line hidden
            WriteLiteral("</span>\n");
#line 139 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                }
                else
                {

#line default
#line hidden
            WriteLiteral("                    <span><i class=\"bi bi-exclamation-triangle me-1\"></i> SHORTAGE IN DRAWER: -₹");
#line 142 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                                                                           Write(Math.Abs(Model.CashDifference).ToString("N2"));

#line default
#line hidden
            WriteLiteral("</span>\n");
#line 143 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                }

#line default
#line hidden
            WriteLiteral("            </div>\n\n");
#line 145 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
             if (!string.IsNullOrEmpty(Model.HandoverRemarks))
            {

#line default
#line hidden
            WriteLiteral("                <div class=\"small text-muted mb-3\">\n                    <strong>Remarks:</strong> ");
#line 147 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                        Write(Model.HandoverRemarks);

#line default
#line hidden
            WriteLiteral("\n                </div>\n");
#line 148 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
            }

#line default
#line hidden
            WriteLiteral(@"
            <!-- Signatures Section -->
            <div class=""row mt-5 pt-4 border-top text-center"">
                <div class=""col-4"">
                    <div class=""fw-bold"">");
#line 153 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                               Write(Model.User?.FullName);

#line default
#line hidden
            WriteLiteral("</div>\n                    <div class=\"text-muted small\">Outgoing Operator Signature</div>\n                </div>\n                <div class=\"col-4\">\n                    <div class=\"fw-bold\">");
#line 157 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                                                    Write(Model.HandoverWitnessName ?? "Supervisor");

#line default
#line hidden
            WriteLiteral("</div>\n                    <div class=\"text-muted small\">Supervisor / Witness Signature</div>\n                </div>\n                <div class=\"col-4\">\n                    <div class=\"fw-bold\">");
#line 160 "C:\Projects\DALRONO\DALRONO.Web\Views\Shift\HandoverReceipt.cshtml"
                                               Write(Model.HandedOverToUser?.FullName ?? "Next Shift Operator");

#line default
#line hidden
            WriteLiteral("</div>\n                    <div class=\"text-muted small\">Incoming Operator Signature</div>\n                </div>\n            </div>\n        </div>\n    </div>\n</div>\n");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public DALRONO.Core.Interfaces.IDeveloperConfigService DevConfigService { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public DALRONO.Core.Interfaces.ILocalizationService Loc { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<DALRONO.Core.Entities.UserShift> Html { get; private set; }
    }
}
#pragma warning restore 1591
