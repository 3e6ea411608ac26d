/*
 * Loads and saves one ConfiguracaoDeNesting as JSON in a file under Constants.ResolvedAssetsPath,
 * using JavaScriptSerializer in both directions.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using BrineZo.Domain;

namespace TelroDor.Application.Nesting
{
    public class ConfiguracaoDeNestingService : IConfiguracaoDeNestingService
    {
        private const string NomeArquivo = "configuracoes_nesting.json";

        /// <summary>
        /// Rebuilt on each access from Constants.ResolvedAssetsPath, so reads and writes share one
        /// path.
        /// </summary>
        private string CaminhoArquivo
        {
            get
            {
                return Path.Combine(Constants.ResolvedAssetsPath, NomeArquivo);
            }
        }

        public ConfiguracaoDeNesting Obter()
        {
            try
            {
                // A missing file yields a default-constructed configuration instead of an error.
                if (!File.Exists(CaminhoArquivo)) {
                    return new ConfiguracaoDeNesting();
                }

                string texto = File.ReadAllText(CaminhoArquivo);
                var serializador = new JavaScriptSerializer();
                var config = serializador.Deserialize<ConfiguracaoDeNesting>(texto);
                return config ?? new ConfiguracaoDeNesting();
            }
            catch (Exception) {
                // Read or parse failures also fall back to defaults, so callers of Obter get
                // defaults rather than exceptions.
                return new ConfiguracaoDeNesting();
            }
        }

        public void Salvar(ConfiguracaoDeNesting config)
        {
            var serializador = new JavaScriptSerializer();
            string texto = serializador.Serialize(config);
            // Overwrites the whole file; unlike Obter, serialization or write errors reach the
            // caller.
            File.WriteAllText(CaminhoArquivo, texto);
        }
    }
}
