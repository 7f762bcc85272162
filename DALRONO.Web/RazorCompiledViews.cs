using Microsoft.AspNetCore.Razor.Hosting;

// The three views that exist only in compiled form are found by these attributes.
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Billing_ReceiptPrint), "mvc.1.0.view", "/Views/Billing/ReceiptPrint.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Reservation_Confirmation), "mvc.1.0.view", "/Views/Reservation/Confirmation.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Shift_HandoverReceipt), "mvc.1.0.view", "/Views/Shift/HandoverReceipt.cshtml")]
