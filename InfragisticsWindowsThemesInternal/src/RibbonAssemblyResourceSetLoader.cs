/*
 * Extends the assembly resource set loader so that, when asked to register a grouping's resource
 * sets, it passes the Location of each of seventeen ribbon theme resource sets to the base class's
 * static RegisterResourceSet. The override acts only for the grouping name "Ribbon" or a null
 * name, and any other name registers nothing here. Each location comes from the static Location
 * member of RibbonResourceSet closed over one theme's Locator type, so adding a theme means adding
 * one more call in the same form.
 */
using Infragistics.Windows;
using Infragistics.Windows.Themes.Internal;
using System.Windows.Resources;
using System.Windows;

namespace Infragistics.Windows.Themes.Internal
{
    /// <summary>
    /// Internal helper class that can be used to extend the set of resourceSetLocators loaded when the ResourceSetLoader is initialized.
    /// </summary>
    public class RibbonAssemblyResourceSetLoader : AssemblyResourceSetLoader
    {
        #region OnRegisterResourceSets

        /// <summary>
        /// Called when the resource sets should be registered
        /// </summary>
        /// <param name="groupingName">The name of the group whose resource sets should be registered.</param>
        protected override void OnRegisterResourceSets(string groupingName)
        {
            // A null grouping name is handled the same as "Ribbon", so a call without a specific
            // group still registers every ribbon set; the string comparison is ordinal and
            // case-sensitive, so "ribbon" matches neither branch and registers nothing.
            if (groupingName == "Ribbon" ||
                groupingName == null)
            {
                // Registration follows the order of these lines, starting with the generic set and
                // ending with the two Metro sets.
                AssemblyResourceSetLoader.RegisterResourceSet(RibbonResourceSet<RibbonGeneric.Locator>.Location);
                AssemblyResourceSetLoader.RegisterResourceSet(RibbonResourceSet<RibbonOnyx.Locator>.Location);
                AssemblyResourceSetLoader.RegisterResourceSet(RibbonResourceSet<RibbonAero.Locator>.Location);
                AssemblyResourceSetLoader.RegisterResourceSet(RibbonResourceSet<RibbonRoyale.Locator>.Location);
                AssemblyResourceSetLoader.RegisterResourceSet(RibbonResourceSet<RibbonRoyaleStrong.Locator>.Location);
                AssemblyResourceSetLoader.RegisterResourceSet(RibbonResourceSet<RibbonLunaNormal.Locator>.Location);
                AssemblyResourceSetLoader.RegisterResourceSet(RibbonResourceSet<RibbonLunaOlive.Locator>.Location);
                AssemblyResourceSetLoader.RegisterResourceSet(RibbonResourceSet<RibbonLunaSilver.Locator>.Location);
                AssemblyResourceSetLoader.RegisterResourceSet(RibbonResourceSet<RibbonOffice2k7Blue.Locator>.Location);
                AssemblyResourceSetLoader.RegisterResourceSet(RibbonResourceSet<RibbonOffice2k7Black.Locator>.Location);
                AssemblyResourceSetLoader.RegisterResourceSet(RibbonResourceSet<RibbonOffice2k7Silver.Locator>.Location);
                AssemblyResourceSetLoader.RegisterResourceSet(RibbonResourceSet<RibbonScenic.Locator>.Location);
                AssemblyResourceSetLoader.RegisterResourceSet(RibbonResourceSet<RibbonOffice2010Blue.Locator>.Location);
				AssemblyResourceSetLoader.RegisterResourceSet(RibbonResourceSet<RibbonOffice2013.Locator>.Location);
                AssemblyResourceSetLoader.RegisterResourceSet(RibbonResourceSet<RibbonIGTheme.Locator>.Location);
                AssemblyResourceSetLoader.RegisterResourceSet(RibbonResourceSet<RibbonMetro.Locator>.Location);
                AssemblyResourceSetLoader.RegisterResourceSet(RibbonResourceSet<RibbonMetroDark.Locator>.Location);
			}
        }

        #endregion //OnRegisterResourceSets

    }
}
