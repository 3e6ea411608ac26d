/*
 * Reads and writes the application's model lists and cost settings as JSON files in the assets
 * folder with Newtonsoft.Json, one load and one save method per model type. Load methods catch
 * exceptions, report them through INotificador and return an empty collection, or null for the
 * cost settings and the raw text. Save methods create the folder when needed, overwrite the whole
 * file with indented JSON, and on failure report an error and rethrow. Raw-material lists get
 * their Ids repaired on load so each one is positive and unique.
 */
using Newtonsoft.Json;
using SoltaLor.Models;
using SoltaLor.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace SoltaLor.Helpers
{
    public class JsonHelper : IJsonHelper
    {
        /// <summary>
        /// Captured once at construction; only the raw-material load and save use it, while every
        /// other method reads Constants.ResolvedAssetsPath at each call.
        /// </summary>
        private readonly string _baseDirectory;
        private readonly INotificador _notificador;

        public JsonHelper(INotificador notificador)
        {
            _baseDirectory = Constants.ResolvedAssetsPath;
            // Checked here because every catch block in the class reports through the notifier.
            _notificador = notificador ?? throw new ArgumentNullException(nameof(notificador));
        }

        public ObservableCollection<MateriaPrimaModel> LoadMateriasPrimasFromJson(string fileName)
        {
            try
            {
                string caminhoArquivo = Path.Combine(_baseDirectory, fileName);

                // A missing file is seeded with an empty JSON array so later loads find a valid
                // file; this path does not create the folder, and CreateEmptyJsonFile reports its
                // own write failure without rethrowing, so an empty collection is returned either
                // way.
                if (!File.Exists(caminhoArquivo))
                {
                    CreateEmptyJsonFile(caminhoArquivo);
                    return new ObservableCollection<MateriaPrimaModel>();
                }

                string json = File.ReadAllText(caminhoArquivo);
                // A file holding a literal null deserializes to null, so the fallback hands the
                // caller an empty collection instead.
                var materiasPrimas = JsonConvert.DeserializeObject<ObservableCollection<MateriaPrimaModel>>(json)
                                     ?? new ObservableCollection<MateriaPrimaModel>();

                // Repairs Ids in memory only; the file keeps its old values until
                // SaveMateriasPrimasToJson writes the collection back.
                CorrigirIdsDuplicados(materiasPrimas);

                return materiasPrimas;
            }
            catch (JsonException ex)
            {
                _notificador.Erro($"A Classe JsonHelper.LoadMateriasPrimasFromJson() informa:\n\nErro ao Processar Arquivo\n\n{ex.Message}\n\nO arquivo pode estar corrompido.");
                return new ObservableCollection<MateriaPrimaModel>();
            }
            catch (Exception ex)
            {
                _notificador.Erro($"A Classe JsonHelper.LoadMateriasPrimasFromJson() informa:\n\nErro ao carregar Arquivo\n\n{ex.Message}");
                return new ObservableCollection<MateriaPrimaModel>();
            }
        }

        /// <summary>
        /// A missing file and any read or parse failure are both reported only as warnings and
        /// yield an empty list, whereas the raw-material loader reports errors.
        /// </summary>
        public List<MarketplaceModel> LoadMarketPlacesFromJson(string fileName)
        {
            try
            {
                string pasta = Constants.ResolvedAssetsPath;
                string caminhoCompleto = Path.Combine(pasta, fileName);

                // The folder is created even though this method only reads, so the assets folder
                // exists after the call even when the file does not.
                if (!Directory.Exists(pasta))
                {
                    Directory.CreateDirectory(pasta);
                }

                if (!File.Exists(caminhoCompleto))
                {
                    _notificador.Aviso($"O arquivo JSON '{fileName}' não foi encontrado na pasta '{pasta}'.");
                    return new List<MarketplaceModel>();
                }

                string json = File.ReadAllText(caminhoCompleto);
                // A literal null in the file falls back to an empty list.
                return JsonConvert.DeserializeObject<List<MarketplaceModel>>(json) ?? new List<MarketplaceModel>();
            }
            catch (Exception ex)
            {
                _notificador.Aviso($"Erro ao carregar o arquivo JSON:\n{ex.Message}");
                return new List<MarketplaceModel>();
            }
        }

        /// <summary>
        /// Same flow as LoadMarketPlacesFromJson, including the warning when the file is missing.
        /// </summary>
        public List<FornecedorModel> LoadFornecedoresFromJson(string fileName)
        {
            try
            {
                string pasta = Constants.ResolvedAssetsPath;
                string caminhoCompleto = Path.Combine(pasta, fileName);

                if (!Directory.Exists(pasta))
                {
                    Directory.CreateDirectory(pasta);
                }

                if (!File.Exists(caminhoCompleto))
                {
                    _notificador.Aviso($"O arquivo JSON '{fileName}' não foi encontrado na pasta '{pasta}'.");
                    return new List<FornecedorModel>();
                }

                string json = File.ReadAllText(caminhoCompleto);
                return JsonConvert.DeserializeObject<List<FornecedorModel>>(json) ?? new List<FornecedorModel>();
            }
            catch (Exception ex)
            {
                _notificador.Aviso($"Erro ao carregar o arquivo JSON:\n{ex.Message}");
                return new List<FornecedorModel>();
            }
        }

        /// <summary>
        /// Serializes the whole collection and overwrites the file, so items removed from the
        /// collection disappear from disk.
        /// </summary>
        public void SaveMateriasPrimasToJson(string fileName, ObservableCollection<MateriaPrimaModel> materiasPrimas)
        {
            try
            {
                string fullPath = Path.Combine(_baseDirectory, fileName);

                // Needed because File.WriteAllText does not create missing directories.
                if (!Directory.Exists(_baseDirectory))
                {
                    Directory.CreateDirectory(_baseDirectory);
                }

                string json = JsonConvert.SerializeObject(materiasPrimas, Formatting.Indented);
                File.WriteAllText(fullPath, json);
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao salvar arquivo JSON:\n{ex.Message}");
                // Rethrown with its stack intact after notifying, so callers get both the message
                // and the exception and must handle it, unlike the loaders, which swallow
                // failures.
                throw;
            }
        }

        /// <summary>
        /// Same create-folder, overwrite and rethrow pattern as SaveMateriasPrimasToJson, but the
        /// path comes from Constants.ResolvedAssetsPath at call time.
        /// </summary>
        public void SaveFornecedoresToJson(string fileName, List<FornecedorModel> fornecedores)
        {
            try
            {
                string pasta = Constants.ResolvedAssetsPath;
                string caminhoCompleto = Path.Combine(pasta, fileName);

                if (!Directory.Exists(pasta))
                {
                    Directory.CreateDirectory(pasta);
                }

                string json = JsonConvert.SerializeObject(fornecedores, Formatting.Indented);
                File.WriteAllText(caminhoCompleto, json);
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao salvar arquivo JSON:\n{ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Same pattern as SaveFornecedoresToJson, for marketplaces.
        /// </summary>
        public void SaveMarketplacesToJson(string fileName, List<MarketplaceModel> marketplaces)
        {
            try
            {
                string pasta = Constants.ResolvedAssetsPath;
                string caminhoCompleto = Path.Combine(pasta, fileName);

                if (!Directory.Exists(pasta))
                {
                    Directory.CreateDirectory(pasta);
                }

                string json = JsonConvert.SerializeObject(marketplaces, Formatting.Indented);
                File.WriteAllText(caminhoCompleto, json);
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao salvar arquivo JSON:\n{ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Called only when the raw-material file is missing; failures are reported but not
        /// rethrown.
        /// </summary>
        private void CreateEmptyJsonFile(string fullPath)
        {
            try
            {
                string emptyJsonContent = "[]";
                File.WriteAllText(fullPath, emptyJsonContent);
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao criar arquivo JSON vazio:\n{ex.Message}");
            }
        }

        /// <summary>
        /// Returns null when the file is missing, when it holds a literal null and when loading
        /// fails, with only the failure reported, so callers must handle null rather than expect a
        /// default object.
        /// </summary>
        public ConfiguracoesDeCustoModel LoadConfiguracoesDeCustoFromJson(string fileName)
        {
            try
            {
                string pasta = Constants.ResolvedAssetsPath;
                string caminhoCompleto = Path.Combine(pasta, fileName);

                if (!Directory.Exists(pasta))
                {
                    Directory.CreateDirectory(pasta);
                }

                if (!File.Exists(caminhoCompleto))
                {
                    // Unlike the marketplace and supplier loaders, a missing file raises no
                    // notification here.
                    return null;
                }

                string json = File.ReadAllText(caminhoCompleto);
                return JsonConvert.DeserializeObject<ConfiguracoesDeCustoModel>(json);
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao carregar arquivo JSON '{fileName}':\n{ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Same overwrite and rethrow pattern as the other save methods, writing a single object
        /// instead of a list.
        /// </summary>
        public void SaveConfiguracoesDeCustoToJson(string fileName, ConfiguracoesDeCustoModel configuracoes)
        {
            try
            {
                string pasta = Constants.ResolvedAssetsPath;
                string caminhoCompleto = Path.Combine(pasta, fileName);

                if (!Directory.Exists(pasta))
                {
                    Directory.CreateDirectory(pasta);
                }

                string json = JsonConvert.SerializeObject(configuracoes, Formatting.Indented);
                File.WriteAllText(caminhoCompleto, json);
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao salvar arquivo JSON:\n{ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// A missing file silently yields an empty list; the equipment and client loaders behave
        /// the same way.
        /// </summary>
        public List<DespesaFixaModel> LoadDespesasFixasFromJson(string fileName)
        {
            try
            {
                string pasta = Constants.ResolvedAssetsPath;
                string caminhoCompleto = Path.Combine(pasta, fileName);

                if (!Directory.Exists(pasta))
                {
                    Directory.CreateDirectory(pasta);
                }

                if (!File.Exists(caminhoCompleto))
                {
                    return new List<DespesaFixaModel>();
                }

                string json = File.ReadAllText(caminhoCompleto);
                return JsonConvert.DeserializeObject<List<DespesaFixaModel>>(json) ?? new List<DespesaFixaModel>();
            }
            catch (Exception ex)
            {
                _notificador.Aviso($"Erro ao carregar o arquivo JSON:\n{ex.Message}");
                return new List<DespesaFixaModel>();
            }
        }

        /// <summary>
        /// Same overwrite and rethrow pattern as the other list saves.
        /// </summary>
        public void SaveDespesasFixasToJson(string fileName, List<DespesaFixaModel> despesasFixas)
        {
            try
            {
                string pasta = Constants.ResolvedAssetsPath;
                string caminhoCompleto = Path.Combine(pasta, fileName);

                if (!Directory.Exists(pasta))
                {
                    Directory.CreateDirectory(pasta);
                }

                string json = JsonConvert.SerializeObject(despesasFixas, Formatting.Indented);
                File.WriteAllText(caminhoCompleto, json);
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao salvar arquivo JSON:\n{ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Same silent empty-list behavior on a missing file as LoadDespesasFixasFromJson.
        /// </summary>
        public List<EquipamentoModel> LoadEquipamentosFromJson(string fileName)
        {
            try
            {
                string pasta = Constants.ResolvedAssetsPath;
                string caminhoCompleto = Path.Combine(pasta, fileName);

                if (!Directory.Exists(pasta))
                {
                    Directory.CreateDirectory(pasta);
                }

                if (!File.Exists(caminhoCompleto))
                {
                    return new List<EquipamentoModel>();
                }

                string json = File.ReadAllText(caminhoCompleto);
                return JsonConvert.DeserializeObject<List<EquipamentoModel>>(json) ?? new List<EquipamentoModel>();
            }
            catch (Exception ex)
            {
                _notificador.Aviso($"Erro ao carregar o arquivo JSON:\n{ex.Message}");
                return new List<EquipamentoModel>();
            }
        }

        public void SaveEquipamentosToJson(string fileName, List<EquipamentoModel> equipamentos)
        {
            try
            {
                string pasta = Constants.ResolvedAssetsPath;
                string caminhoCompleto = Path.Combine(pasta, fileName);

                if (!Directory.Exists(pasta))
                {
                    Directory.CreateDirectory(pasta);
                }

                string json = JsonConvert.SerializeObject(equipamentos, Formatting.Indented);
                File.WriteAllText(caminhoCompleto, json);
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao salvar arquivo JSON:\n{ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Same silent empty-list behavior on a missing file as LoadDespesasFixasFromJson.
        /// </summary>
        public List<ClienteModel> LoadClientesFromJson(string fileName)
        {
            try
            {
                string pasta = Constants.ResolvedAssetsPath;
                string caminhoCompleto = Path.Combine(pasta, fileName);

                if (!Directory.Exists(pasta))
                {
                    Directory.CreateDirectory(pasta);
                }

                if (!File.Exists(caminhoCompleto))
                {
                    return new List<ClienteModel>();
                }

                string json = File.ReadAllText(caminhoCompleto);
                return JsonConvert.DeserializeObject<List<ClienteModel>>(json) ?? new List<ClienteModel>();
            }
            catch (Exception ex)
            {
                _notificador.Aviso($"Erro ao carregar o arquivo JSON:\n{ex.Message}");
                return new List<ClienteModel>();
            }
        }

        /// <summary>
        /// Same overwrite and rethrow pattern as the other list saves.
        /// </summary>
        public void SaveClientesToJson(string fileName, List<ClienteModel> clientes)
        {
            try
            {
                string pasta = Constants.ResolvedAssetsPath;
                string caminhoCompleto = Path.Combine(pasta, fileName);

                if (!Directory.Exists(pasta))
                {
                    Directory.CreateDirectory(pasta);
                }

                string json = JsonConvert.SerializeObject(clientes, Formatting.Indented);
                File.WriteAllText(caminhoCompleto, json);
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao salvar arquivo JSON:\n{ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Returns the file text without parsing, or null when the file is missing or reading
        /// fails; unlike the loaders it does not create the assets folder.
        /// </summary>
        public string ReadRawJson(string fileName)
        {
            try
            {
                string pasta = Constants.ResolvedAssetsPath;
                string caminho = Path.Combine(pasta, fileName);
                return File.Exists(caminho) ? File.ReadAllText(caminho) : null;
            }
            catch (Exception ex)
            {
                _notificador.Aviso($"Erro ao ler o arquivo JSON:\n{ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Walks the collection in order: the first item with a given positive Id keeps it, and any
        /// item with a zero, negative or already-seen Id gets the smallest unused value at or above
        /// a counter that only rises.
        /// </summary>
        private void CorrigirIdsDuplicados(ObservableCollection<MateriaPrimaModel> materiasPrimas)
        {
            if (materiasPrimas == null || materiasPrimas.Count == 0)
                return;

            var idsUsados = new HashSet<int>();
            int proximoId = 1;

            foreach (var item in materiasPrimas)
            {
                // Example with Ids 3, 3, 0, 1: the first 3 is kept, the second becomes 1 and the 0
                // becomes 2; the last item's 1 is now taken, so the counter skips 3 and assigns 4,
                // giving 3, 1, 2, 4.
                if (item.Id > 0 && !idsUsados.Contains(item.Id))
                {
                    idsUsados.Add(item.Id);
                    continue;
                }

                // Skipping values already recorded means a reassigned Id never collides with any
                // Id seen earlier in the walk.
                while (idsUsados.Contains(proximoId))
                {
                    proximoId++;
                }

                item.Id = proximoId;
                idsUsados.Add(proximoId);
                proximoId++;
            }
        }
    }
}
