/*
 * Reads and writes the element settings model as a JSON file in the resolved assets folder, using
 * JavaScriptSerializer in both directions.
 */
using System;
using System.IO;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;
using System.Web.Script.Serialization;

namespace BridaRix
{
    public class ConfiguracoesDeElementosService : IConfiguracoesDeElementosService
    {
        private const string NomeArquivo = "configuracoes_elementos.json";

        private static string CaminhoArquivo => Path.Combine(Constants.ResolvedAssetsPath, NomeArquivo);

        public ConfiguracoesDeElementosModel Obter()
        {
            try
            {
                // Callers always get a non-null model: a missing file, a null deserialization
                // result, or any exception while reading or parsing falls back to a new default
                // model.
                if (!File.Exists(CaminhoArquivo))
                    return new ConfiguracoesDeElementosModel();

                string json = File.ReadAllText(CaminhoArquivo);
                var js = new JavaScriptSerializer();
                var cfg = js.Deserialize<ConfiguracoesDeElementosModel>(json);
                return cfg ?? new ConfiguracoesDeElementosModel();
            }
            catch (Exception)
            {
                return new ConfiguracoesDeElementosModel();
            }
        }

        /// <summary>
        /// There is no catch here, so serialization and write errors reach the caller; the whole
        /// file is replaced.
        /// </summary>
        public void Salvar(ConfiguracoesDeElementosModel config)
        {
            var js = new JavaScriptSerializer();
            string json = js.Serialize(config);
            File.WriteAllText(CaminhoArquivo, json);
        }
    }
}
