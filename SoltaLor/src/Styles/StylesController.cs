using System;
using System.Windows;

namespace SoltaLor.Styles
{
    /// <summary>
    /// Loads the docker's theme into the resources it is given (DockerUI's own Resources), so the
    /// theme applies to the docker and the pages it shows, without touching the host's resources.
    /// </summary>
    public class StylesController
    {
        /// <summary>
        /// O único tema que o addon traz.
        /// </summary>
        private static readonly Uri UriDoTemaPadrao = new Uri("/SoltaLor;component/src/Styles/TemaPadrao.xaml", UriKind.Relative);

        private readonly ResourceDictionary _recursos;

        /// <summary>
        /// The host's application is taken for the call that DockerUI makes; with a single theme
        /// there is no host preference to read from it.
        /// </summary>
        public StylesController(ResourceDictionary recursos, Corel.Interop.VGCore.Application corelApp)
        {
            _recursos = recursos ?? throw new ArgumentNullException(nameof(recursos));
        }

        /// <summary>
        /// There is one theme, so the preference always resolves to it. The theme dictionary replaces
        /// the one loaded before, so calling this again (DockerUI does it on every Loaded) does not
        /// stack copies.
        /// </summary>
        public void LoadThemeFromPreference()
        {
            var tema = (ResourceDictionary)System.Windows.Application.LoadComponent(UriDoTemaPadrao);
            _recursos.MergedDictionaries.Clear();
            _recursos.MergedDictionaries.Add(tema);
        }
    }
}
