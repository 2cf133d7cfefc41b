/*
 * Languages the nullable result of DetectPnPUtilLanguage can name.
 */
namespace CommonUtils.OsSystem.PnP
{
    public enum PnPUtilLanguage
    {
        EN_US,
        DE_DE,
        ES_ES,
        FR_FR,
        IT_IT,
        PT_BR,
        JA_JP,
        KO_KR,
        RU_RU,
        ZH_CN,
        ZH_TW
    }
}
