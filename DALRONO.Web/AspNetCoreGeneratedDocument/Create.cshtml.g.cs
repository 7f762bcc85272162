#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using global::Microsoft.AspNetCore.Http;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
    using global::Microsoft.Extensions.Logging;
    using DALRONO.Web;
    using DALRONO.Web.Models;
    #nullable disable
    internal sealed partial class Views_Reservation_Create : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<DALRONO.Web.Models.ReservationCreateViewModel>
    {
        #line hidden
        #pragma warning disable 1998
        private async global::System.Threading.Tasks.Task WriteScriptsSectionAsync()
        {
            WriteLiteral("\r\n    ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "b838d2a723021a62d999d75c83622d0eb2a9872efb8a10e796c5f773cfa609c3207153", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_73.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_73);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n    <script>\r\n" +
                "        function blockDecimalKeys(e) {\r\n" +
                "            if (e.key === '.' || e.key === ',' || e.key === 'e' || e.key === 'E' || e.key === '+' || e.key === '-') {\r\n" +
                "                e.preventDefault();\r\n" +
                "                return false;\r\n" +
                "            }\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        function sanitizeNonDecimal(input) {\r\n" +
                "            if (!input) return;\r\n" +
                "            input.addEventListener('paste', function(e) {\r\n" +
                "                var text = (e.clipboardData || window.clipboardData).getData('text');\r\n" +
                "                if (text) {\r\n" +
                "                    var intVal = parseInt(text, 10);\r\n" +
                "                    if (!isNaN(intVal)) {\r\n" +
                "                        e.preventDefault();\r\n" +
                "                        input.value = Math.max(0, intVal);\r\n" +
                "                        input.dispatchEvent(new Event('input'));\r\n" +
                "                    }\r\n" +
                "                }\r\n" +
                "            });\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        function toggleRoomBookingMode() {\r\n" +
                "            var isUnalloc = document.getElementById('modeUnallocated')?.checked;\r\n" +
                "            var secRooms = document.getElementById('containerSpecificRooms');\r\n" +
                "            var unallocBox = document.getElementById('containerUnallocated');\r\n" +
                "            var help = document.getElementById('modeHelpText');\r\n" +
                "\r\n" +
                "            if (isUnalloc) {\r\n" +
                "                if (secRooms) secRooms.classList.add('d-none');\r\n" +
                "                if (unallocBox) unallocBox.classList.remove('d-none');\r\n" +
                "                if (help) help.innerHTML = '<span class=\"text-primary fw-bold\"><i class=\"bi bi-info-circle me-1\"></i>Unallocated Mode: Specify number of rooms and category. Exact room numbers will be allotted upon guest arrival.</span>';\r\n" +
                "                calculateUnallocatedTariff();\r\n" +
                "            } else {\r\n" +
                "                if (secRooms) secRooms.classList.remove('d-none');\r\n" +
                "                if (unallocBox) unallocBox.classList.add('d-none');\r\n" +
                "                if (help) help.innerHTML = '<span class=\"text-success fw-bold\"><i class=\"bi bi-info-circle me-1\"></i>Specific Room Mode: Select exact room checkboxes to lock inventory now.</span>';\r\n" +
                "                recalculateRoomTariff();\r\n" +
                "            }\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        function filterRoomGrid() {\r\n" +
                "            var typeVal = document.getElementById('filterRoomType')?.value || '';\r\n" +
                "            var maxRateVal = parseFloat(document.getElementById('filterMaxRate')?.value) || 0;\r\n" +
                "            var bedsVal = parseInt(document.getElementById('filterBeds')?.value) || 0;\r\n" +
                "            var acVal = document.getElementById('filterAC')?.value || '';\r\n" +
                "            var searchNo = (document.getElementById('filterSearchNo')?.value || '').trim().toLowerCase();\r\n" +
                "\r\n" +
                "            var items = document.querySelectorAll('.room-item-box');\r\n" +
                "            var visibleCount = 0;\r\n" +
                "\r\n" +
                "            items.forEach(function(item) {\r\n" +
                "                var itemType = item.getAttribute('data-type-id') || '';\r\n" +
                "                var itemRate = parseFloat(item.getAttribute('data-rate')) || 0;\r\n" +
                "                var itemBeds = parseInt(item.getAttribute('data-beds')) || 0;\r\n" +
                "                var itemAc = item.getAttribute('data-ac') || '';\r\n" +
                "                var itemNo = (item.getAttribute('data-room-no') || '').toLowerCase();\r\n" +
                "\r\n" +
                "                var match = true;\r\n" +
                "\r\n" +
                "                if (typeVal && itemType !== typeVal) match = false;\r\n" +
                "                if (maxRateVal > 0 && itemRate > maxRateVal) match = false;\r\n" +
                "                if (bedsVal > 0) {\r\n" +
                "                    if (bedsVal >= 4 && itemBeds < 4) match = false;\r\n" +
                "                    else if (bedsVal < 4 && itemBeds !== bedsVal) match = false;\r\n" +
                "                }\r\n" +
                "                if (acVal && itemAc !== acVal) match = false;\r\n" +
                "                if (searchNo && itemNo.indexOf(searchNo) === -1) match = false;\r\n" +
                "\r\n" +
                "                if (match) {\r\n" +
                "                    item.style.display = '';\r\n" +
                "                    visibleCount++;\r\n" +
                "                } else {\r\n" +
                "                    item.style.display = 'none';\r\n" +
                "                }\r\n" +
                "            });\r\n" +
                "\r\n" +
                "            var countBadge = document.getElementById('roomFilterMatchCount');\r\n" +
                "            if (countBadge) countBadge.innerText = visibleCount + ' Room(s) Match';\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        function selectAllFilteredRooms() {\r\n" +
                "            document.querySelectorAll('.room-item-box').forEach(function(item) {\r\n" +
                "                if (item.style.display !== 'none') {\r\n" +
                "                    var cb = item.querySelector('.room-checkbox');\r\n" +
                "                    if (cb && !cb.disabled) {\r\n" +
                "                        cb.checked = true;\r\n" +
                "                    }\r\n" +
                "                }\r\n" +
                "            });\r\n" +
                "            recalculateRoomTariff();\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        function clearAllSelectedRooms() {\r\n" +
                "            document.querySelectorAll('.room-checkbox').forEach(function(cb) {\r\n" +
                "                cb.checked = false;\r\n" +
                "            });\r\n" +
                "            recalculateRoomTariff();\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        function recalculateRoomTariff() {\r\n" +
                "            var total = 0;\r\n" +
                "            var count = 0;\r\n" +
                "            document.querySelectorAll('.room-checkbox:checked').forEach(function(cb) {\r\n" +
                "                var r = parseFloat(cb.getAttribute('data-rate')) || 0;\r\n" +
                "                total += r;\r\n" +
                "                count++;\r\n" +
                "            });\r\n" +
                "\r\n" +
                "            var summary = document.getElementById('selectedRoomsSummaryText');\r\n" +
                "            if (summary) {\r\n" +
                "                summary.innerText = count + ' Room(s) Selected - ₹' + Math.round(total).toLocaleString('en-IN') + '/day';\r\n" +
                "            }\r\n" +
                "\r\n" +
                "            var inDate = new Date(document.querySelector('input[name=\"CheckInDate\"]').value);\r\n" +
                "            var outDate = new Date(document.querySelector('input[name=\"CheckOutDate\"]').value);\r\n" +
                "            var days = 1;\r\n" +
                "            if (!isNaN(inDate) && !isNaN(outDate)) {\r\n" +
                "                var diff = Math.ceil((outDate - inDate) / (1000 * 60 * 60 * 24));\r\n" +
                "                if (diff > 0) days = diff;\r\n" +
                "            }\r\n" +
                "\r\n" +
                "            if (total > 0) {\r\n" +
                "                document.getElementById('totalTariffInput').value = Math.round(total * days);\r\n" +
                "            }\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        function calculateUnallocatedTariff() {\r\n" +
                "            var count = parseInt(document.getElementById('inputReservedRoomsCount')?.value) || 1;\r\n" +
                "            var selType = document.getElementById('selectPreferredRoomType');\r\n" +
                "            var rate = 0;\r\n" +
                "            if (selType && selType.selectedIndex >= 0) {\r\n" +
                "                var opt = selType.options[selType.selectedIndex];\r\n" +
                "                rate = parseFloat(opt.getAttribute('data-rate')) || 0;\r\n" +
                "            }\r\n" +
                "\r\n" +
                "            var inDate = new Date(document.querySelector('input[name=\"CheckInDate\"]').value);\r\n" +
                "            var outDate = new Date(document.querySelector('input[name=\"CheckOutDate\"]').value);\r\n" +
                "            var days = 1;\r\n" +
                "            if (!isNaN(inDate) && !isNaN(outDate)) {\r\n" +
                "                var diff = Math.ceil((outDate - inDate) / (1000 * 60 * 60 * 24));\r\n" +
                "                if (diff > 0) days = diff;\r\n" +
                "            }\r\n" +
                "\r\n" +
                "            var estTotal = count * rate * days;\r\n" +
                "            var preview = document.getElementById('unallocatedTariffPreview');\r\n" +
                "            if (preview) {\r\n" +
                "                preview.innerText = '₹' + Math.round(estTotal).toLocaleString('en-IN');\r\n" +
                "            }\r\n" +
                "            return estTotal;\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        function applyUnallocatedTariff() {\r\n" +
                "            var total = calculateUnallocatedTariff();\r\n" +
                "            if (total > 0) {\r\n" +
                "                document.getElementById('totalTariffInput').value = Math.round(total);\r\n" +
                "            }\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        function escapeHtml(value) {\r\n" +
                "            return String(value == null ? '' : value).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/\"/g, '&quot;').replace(/'/g, '&#39;');\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        // Search Existing Guest to Auto-fill Organizer\r\n" +
                "        var foundGuestsMap = {};\r\n" +
                "        function performReservationGuestSearch() {\r\n" +
                "            var query = document.getElementById('existingGuestSearchInput')?.value?.trim();\r\n" +
                "            if (!query) {\r\n" +
                "                alert('Please enter guest name, mobile, or ID proof number to search.');\r\n" +
                "                document.getElementById('existingGuestSearchInput')?.focus();\r\n" +
                "                return;\r\n" +
                "            }\r\n" +
                "\r\n" +
                "            var btn = document.getElementById('btnSearchExistingGuest');\r\n" +
                "            var origHtml = btn.innerHTML;\r\n" +
                "            btn.innerHTML = '<span class=\"spinner-border spinner-border-sm me-1\"></span> Searching...';\r\n" +
                "            btn.disabled = true;\r\n" +
                "\r\n" +
                "            var container = document.getElementById('resGuestSearchResults');\r\n" +
                "            var list = document.getElementById('resGuestSearchList');\r\n" +
                "            var countLabel = document.getElementById('resGuestSearchCount');\r\n" +
                "\r\n" +
                "            $.get('/Guest/SearchGuestsAjax', { query: query }, function(res) {\r\n" +
                "                btn.innerHTML = origHtml;\r\n" +
                "                btn.disabled = false;\r\n" +
                "                container.classList.remove('d-none');\r\n" +
                "                foundGuestsMap = {};\r\n" +
                "\r\n" +
                "                if (!res.results || res.results.length === 0) {\r\n" +
                "                    countLabel.innerHTML = '<span class=\"text-danger\">No matching guests found.</span>';\r\n" +
                "                    list.innerHTML = '<div class=\"list-group-item text-center small text-muted py-3\">No existing profile found for \"' + escapeHtml(query) + '\". You can type contact details manually below.</div>';\r\n" +
                "                    return;\r\n" +
                "                }\r\n" +
                "\r\n" +
                "                countLabel.innerHTML = '<span class=\"text-success\">Found ' + res.results.length + ' registered guest profile(s):</span>';\r\n" +
                "                var html = '';\r\n" +
                "                res.results.forEach(function(g) {\r\n" +
                "                    foundGuestsMap[g.profileId] = g;\r\n" +
                "                    html += `\r\n" +
                "                        <div class=\"list-group-item list-group-item-action p-2 d-flex justify-content-between align-items-center\">\r\n" +
                "                            <div>\r\n" +
                "                                <strong class=\"text-primary\">${escapeHtml(g.fullName)} ${g.fullNameHindi ? '(' + escapeHtml(g.fullNameHindi) + ')' : ''}</strong>\r\n" +
                "                                <span class=\"badge bg-secondary ms-1\">#${escapeHtml(g.profileId)}</span>\r\n" +
                "                                <div class=\"small text-muted\">\r\n" +
                "                                    <i class=\"bi bi-telephone text-success me-1\"></i>${escapeHtml(g.mobileNumber)} | \r\n" +
                "                                    <i class=\"bi bi-geo-alt text-danger me-1\"></i>${escapeHtml(g.city || '-')}, ${escapeHtml(g.state || '-')} | \r\n" +
                "                                    <i class=\"bi bi-card-text me-1\"></i>${escapeHtml(g.idType)}: ${escapeHtml(g.idNumber)}\r\n" +
                "                                </div>\r\n" +
                "                            </div>\r\n" +
                "                            <button type=\"button\" class=\"btn btn-sm btn-success fw-bold py-1 px-3\" onclick=\"selectExistingGuestForReservation(${escapeHtml(JSON.stringify(g.profileId))})\">\r\n" +
                "                                <i class=\"bi bi-check2-circle me-1\"></i>Select & Auto-Fill\r\n" +
                "                            </button>\r\n" +
                "                        </div>\r\n" +
                "                    `;\r\n" +
                "                });\r\n" +
                "                list.innerHTML = html;\r\n" +
                "            }).fail(function() {\r\n" +
                "                btn.innerHTML = origHtml;\r\n" +
                "                btn.disabled = false;\r\n" +
                "                alert('Guest search failed. Please verify your connection.');\r\n" +
                "            });\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        function selectExistingGuestForReservation(profileId) {\r\n" +
                "            var g = foundGuestsMap[profileId];\r\n" +
                "            if (!g) return;\r\n" +
                "\r\n" +
                "            // Fetch full details if needed\r\n" +
                "            $.get('/Guest/GetGuestProfileDetailsAjax', { profileId: profileId }, function(res) {\r\n" +
                "                var p = (res && res.success && res.profile) ? res.profile : g;\r\n" +
                "\r\n" +
                "                document.getElementById('inputOrganizerName').value = p.fullName || '';\r\n" +
                "                document.getElementById('inputContactNumber').value = p.mobileNumber || '';\r\n" +
                "                if (document.getElementById('inputCity')) document.getElementById('inputCity').value = p.city || '';\r\n" +
                "                if (document.getElementById('inputFullAddress')) document.getElementById('inputFullAddress').value = p.permanentAddress || '';\r\n" +
                "                if (document.getElementById('inputIdProofNumber')) document.getElementById('inputIdProofNumber').value = p.idNumber || '';\r\n" +
                "                if (p.idType && document.getElementById('selectIdProofType')) {\r\n" +
                "                    // Try to match id type\r\n" +
                "                    var idSel = document.getElementById('selectIdProofType');\r\n" +
                "                    for (var i = 0; i < idSel.options.length; i++) {\r\n" +
                "                        if (idSel.options[i].text.toLowerCase().indexOf((p.idType + '').toLowerCase()) !== -1) {\r\n" +
                "                            idSel.selectedIndex = i;\r\n" +
                "                            break;\r\n" +
                "                        }\r\n" +
                "                    }\r\n" +
                "                }\r\n" +
                "\r\n" +
                "                // Show banner\r\n" +
                "                var banner = document.getElementById('resGuestAutoFilledBanner');\r\n" +
                "                var bannerText = document.getElementById('resGuestBannerText');\r\n" +
                "                if (banner && bannerText) {\r\n" +
                "                    bannerText.innerText = 'Profile #' + (p.profileId || profileId) + ' (' + p.fullName + ', Mobile: ' + p.mobileNumber + ') Loaded!';\r\n" +
                "                    banner.classList.remove('d-none');\r\n" +
                "                }\r\n" +
                "\r\n" +
                "                // Hide search list\r\n" +
                "                document.getElementById('resGuestSearchResults')?.classList.add('d-none');\r\n" +
                "            }).fail(function() {\r\n" +
                "                // Fallback to basic g\r\n" +
                "                document.getElementById('inputOrganizerName').value = g.fullName || '';\r\n" +
                "                document.getElementById('inputContactNumber').value = g.mobileNumber || '';\r\n" +
                "                if (document.getElementById('inputCity')) document.getElementById('inputCity').value = g.city || '';\r\n" +
                "                document.getElementById('resGuestSearchResults')?.classList.add('d-none');\r\n" +
                "            });\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        function clearReservationGuestSearch() {\r\n" +
                "            document.getElementById('existingGuestSearchInput').value = '';\r\n" +
                "            document.getElementById('resGuestSearchResults')?.classList.add('d-none');\r\n" +
                "            document.getElementById('resGuestAutoFilledBanner')?.classList.add('d-none');\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        function reloadAvailableHalls() {\r\n" +
                "            const inDate = document.querySelector('input[name=\"CheckInDate\"]')?.value;\r\n" +
                "            const outDate = document.querySelector('input[name=\"CheckOutDate\"]')?.value;\r\n" +
                "            const hallSelect = document.getElementById('hallSelect');\r\n" +
                "            if (!hallSelect || !inDate || !outDate) return;\r\n" +
                "\r\n" +
                "            fetch(`/Reservation/GetAvailableHallsAjax?fromDate=${encodeURIComponent(inDate)}&toDate=${encodeURIComponent(outDate)}`)\r\n" +
                "                .then(r => r.json())\r\n" +
                "                .then(data => {\r\n" +
                "                    const currentSelected = hallSelect.value;\r\n" +
                "                    hallSelect.innerHTML = '<option value=\"\">-- Choose an Available Hall --</option>';\r\n" +
                "                    const noHallsAlert = document.getElementById('noHallsAlert');\r\n" +
                "\r\n" +
                "                    if (data && data.length > 0) {\r\n" +
                "                        if (noHallsAlert) noHallsAlert.classList.add('d-none');\r\n" +
                "                        data.forEach(h => {\r\n" +
                "                            const opt = document.createElement('option');\r\n" +
                "                            opt.value = h.id;\r\n" +
                "                            opt.setAttribute('data-rate', h.rate);\r\n" +
                "                            opt.setAttribute('data-sec', h.sec);\r\n" +
                "                            const hindi = h.hallNameHindi ? ` (${h.hallNameHindi})` : '';\r\n" +
                "                            opt.textContent = `${h.hallName}${hindi} - Capacity: ${h.capacity} | ₹${h.rate.toLocaleString('en-IN')}/day`;\r\n" +
                "                            if (currentSelected && parseInt(currentSelected) === h.id) {\r\n" +
                "                                opt.selected = true;\r\n" +
                "                            }\r\n" +
                "                            hallSelect.appendChild(opt);\r\n" +
                "                        });\r\n" +
                "                    } else {\r\n" +
                "                        if (noHallsAlert) noHallsAlert.classList.remove('d-none');\r\n" +
                "                    }\r\n" +
                "                    updateHallTariff();\r\n" +
                "                })\r\n" +
                "                .catch(err => console.error(\"Error fetching available halls:\", err));\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        function updateHallTariff() {\r\n" +
                "            const hallSelect = document.getElementById('hallSelect');\r\n" +
                "            if (!hallSelect) return;\r\n" +
                "            const opt = hallSelect.options[hallSelect.selectedIndex];\r\n" +
                "            if (opt && opt.value) {\r\n" +
                "                const rate = parseFloat(opt.getAttribute('data-rate')) || 0;\r\n" +
                "                const sec = parseFloat(opt.getAttribute('data-sec')) || 0;\r\n" +
                "                document.getElementById('totalTariffInput').value = rate;\r\n" +
                "                document.getElementById('secDepositInput').value = Math.round(sec);\r\n" +
                "            }\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        function recalculateRoomTariffPerDay() {\r\n" +
                "            let total = 0;\r\n" +
                "            document.querySelectorAll('.room-checkbox:checked').forEach(cb => {\r\n" +
                "                const r = parseFloat(cb.getAttribute('data-rate')) || 0;\r\n" +
                "                total += r;\r\n" +
                "            });\r\n" +
                "            if (total > 0) {\r\n" +
                "                document.getElementById('totalTariffInput').value = total;\r\n" +
                "            }\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        function toggleTariffExemption() {\r\n" +
                "            const isExempt = document.getElementById('exemptCheck')?.checked;\r\n" +
                "            if (isExempt) {\r\n" +
                "                document.getElementById('totalTariffInput').value = 0;\r\n" +
                "                document.getElementById('secDepositInput').value = 0;\r\n" +
                "            }\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        document.addEventListener('DOMContentLoaded', function() {\r\n" +
                "            sanitizeNonDecimal(document.getElementById('advanceDepositPaidInput'));\r\n" +
                "            sanitizeNonDecimal(document.getElementById('secDepositInput'));\r\n" +
                "            filterRoomGrid();\r\n" +
                "            recalculateRoomTariff();\r\n" +
                "\r\n" +
                "            const inDateInput = document.querySelector('input[name=\"CheckInDate\"]');\r\n" +
                "            const outDateInput = document.querySelector('input[name=\"CheckOutDate\"]');\r\n" +
                "            if (inDateInput) inDateInput.addEventListener('change', reloadAvailableHalls);\r\n" +
                "            if (outDateInput) outDateInput.addEventListener('change', reloadAvailableHalls);\r\n" +
                "        });\r\n" +
                "    </script>\r\n");
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
