/*
 * Reads and writes a ConfiguracaoDeCaixa as JSON in a file under the resolved assets path, using
 * JavaScriptSerializer in both directions. Obter does not throw: a missing file, a null result or
 * any read or parse failure returns a fresh default configuration. Salvar lets its exceptions
 * reach the caller.
 */
using System;
using System.IO;
using NorbeTra.Domain.Caixas;

namespace NorbeTra.Application.Caixas
{
    /// <summary>
    /// Salva e carrega as configuracoes da caixa em assets/configuracoes_caixas.json,
    /// pra lembrar entre aberturas do plugin.
    /// </summary>
    public class ConfiguracaoDeCaixaPersistidaService : IConfiguracaoDeCaixaPersistidaService
    {
        private const string NomeArquivo = "configuracoes_caixas.json";

        private string CaminhoArquivo
        {
            get { return Path.Combine(Constants.ResolvedAssetsPath, NomeArquivo); }
        }

        public ConfiguracaoDeCaixa Obter()
        {
            try
            {
                if (!File.Exists(CaminhoArquivo))
                {
                    return new ConfiguracaoDeCaixa();
                }

                string json = File.ReadAllText(CaminhoArquivo);
                System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                ConfiguracaoDeCaixa config = ser.Deserialize<ConfiguracaoDeCaixa>(json);

                // Deserialize can return null, for example when the file holds just null, so the
                // defaults are used instead.
                return config ?? new ConfiguracaoDeCaixa();
            }
            catch (Exception)
            {
                return new ConfiguracaoDeCaixa();
            }
        }

        public void Salvar(ConfiguracaoDeCaixa config)
        {
            System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            string json = ser.Serialize(config);
            // Replaces the whole file, and any write failure propagates.
            File.WriteAllText(CaminhoArquivo, json);
        }
    }
}
