using clock.Localization;
namespace clock
{
   /// <summary>
   /// Provides access to string resources.
   /// </summary>
   public class LocalizedStrings
   {
      /// <summary>
      /// One shared instance backs every binding that goes through this wrapper.
      /// </summary>
      private static AppResources localizedresources = new AppResources();

      public AppResources Localizedresources { get { return localizedresources; } }
   }
}
