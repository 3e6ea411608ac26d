/*
 * Keeps the predefined sheet sizes as a JSON array in a file under Constants.ResolvedAssetsPath.
 * Listar reads that array back and falls back to two built-in sizes when the file is absent or
 * cannot be read or parsed. Salvar replaces the file with the given list, so the caller always
 * passes the complete set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using BrineZo.Domain;

namespace TelroDor.Application.Nesting
{
    public class TamanhoDeChapaPredefinidoService : ITamanhoDeChapaPredefinidoService
    {
        private const string NomeArquivo = "tamanhos_chapa_predefinidos.json";

        private string CaminhoArquivo
        {
            get
            {
                return Path.Combine(Constants.ResolvedAssetsPath, NomeArquivo);
            }
        }

        /// <summary>
        /// Builds a new list on each call, so changes to a returned result never alter later
        /// defaults.
        /// </summary>
        private static List<TamanhoDeChapaPredefinido> Defaults()
        {
            return new List<TamanhoDeChapaPredefinido>
            {
                new TamanhoDeChapaPredefinido { Nome = "Laser", LarguraMm = 1200.0, AlturaMm = 900.0 },
                new TamanhoDeChapaPredefinido { Nome = "PVC Expandido", LarguraMm = 1220.0, AlturaMm = 2440.0 }
            };
        }

        public List<TamanhoDeChapaPredefinido> Listar()
        {
            try
            {
                if (!File.Exists(CaminhoArquivo)) {
                    return Defaults();
                }

                string texto = File.ReadAllText(CaminhoArquivo);
                var serializador = new JavaScriptSerializer();
                var lista = serializador.Deserialize<List<TamanhoDeChapaPredefinido>>(texto);
                // A file whose JSON is null gives an empty list, not the defaults, and a saved
                // empty list also comes back empty.
                return lista ?? new List<TamanhoDeChapaPredefinido>();
            }
            catch (Exception) {
                return Defaults(); 
            }
        }

        public void Salvar(List<TamanhoDeChapaPredefinido> tamanhos)
        {
            var serializador = new JavaScriptSerializer();
            // A null argument is written as an empty array, which Listar later returns as an empty
            // list rather than the defaults.
            string texto = serializador.Serialize(tamanhos ?? new List<TamanhoDeChapaPredefinido>());
            File.WriteAllText(CaminhoArquivo, texto);
        }
    }
}
