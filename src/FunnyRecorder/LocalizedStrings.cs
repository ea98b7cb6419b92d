/*
 * Exposes one shared AppResources instance through an instance property, so every LocalizedStrings
 * object reads the same string resources.
 */
namespace FunnyRecorder
{
    /// <summary>
    /// Provides access to string resources.
    /// </summary>
    public class LocalizedStrings
    {
        #region Private variables

        private static AppResources resources = new AppResources();

        #endregion

        #region Public properties

        public AppResources LocalizedResources => resources;

        #endregion
    }
}
