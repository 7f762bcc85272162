/*
 * Passes a room remark straight to RoomRemarkTranslator and returns its result unchanged.
 */
using DALRONO.Services.Localization;

namespace DALRONO.Web.Helpers
{
    public static class HindiTranslationHelper
    {
        public static string TranslateRemark(string? remark)
        {
            return RoomRemarkTranslator.TranslateRemark(remark);
        }
    }
}
