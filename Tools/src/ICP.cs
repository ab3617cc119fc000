/*
 * Reports whether the ICP_DEPLOYMENT setting is on, passing false to AppConfig as the default.
 */
namespace Tools
{
    public class ICP
    {

        public static bool isICP()
        {
            return Tools.AppConfig.getBoolValue("ICP_DEPLOYMENT", false);
        }
    }
}
