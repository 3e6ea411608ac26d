/*
 * Keeps a register of cutting materials as a JSON file in the "_IS" folder of the working
 * directory. The file's last-write UTC time serves as a version stamp: Obter returns it with the
 * data, and Salvar refuses to write when the file has changed since then, unless forced.
 * ObterOuPadrao builds on Obter and falls back to a default material whenever a read fails.
 * IncorporarDosMapas adds item codes from cut maps to the register and retries the read-merge-save
 * cycle when another save collides with it. Normalizar tidies the register both after reading and
 * before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    /// <summary>Cadastro de materiais no diretório de trabalho, na raiz (_IS/materiais.json).
    /// Segue o protocolo do repositório: leitura traz um carimbo, gravação compara o
    /// carimbo — se outro usuário gravou no intervalo, levanta ConflitoDeGravacaoException.</summary>
    public class MateriaisService : IMateriaisService
    {
        private const string NomeDoArquivo = "materiais.json";

        /// <summary>
        /// Fallback sheet width, used when the shared configuration has no positive width or cannot
        /// be read.
        /// </summary>
        internal const double LarguraPadraoMm = 1380;

        private readonly IDiretorioDeTrabalhoService _diretorio;

        public MateriaisService(IDiretorioDeTrabalhoService diretorio)
        {
            _diretorio = diretorio ?? throw new ArgumentNullException(nameof(diretorio));
        }

        private string CaminhoDoArquivo()
        {
            // Every public operation goes through this check, so an unconfigured directory
            // surfaces as InvalidOperationException unless the caller swallows it.
            if (_diretorio.VerificarSituacao() != SituacaoDoDiretorioDeTrabalho.Pronto)
            {
                throw new InvalidOperationException("O diretório de trabalho não está pronto neste computador.\n" +
                    "Configure em: aba Config → Configurar Projetos.");
            }
            return Path.Combine(_diretorio.ObterCaminho(), "_IS", NomeDoArquivo);
        }

        public CadastroDeMateriais Obter(out DateTime carimbo)
        {
            // MinValue is returned when the file does not exist yet; Salvar then skips the stamp
            // comparison, because it only compares when the file exists.
            carimbo = DateTime.MinValue;
            string caminho = CaminhoDoArquivo();
            if (!File.Exists(caminho))
            {
                return new CadastroDeMateriais();
            }
            // The stamp is taken before the content is read. A write landing in between leaves the
            // stamp older than the content, and the next Salvar reports a conflict instead of
            // silently overwriting.
            carimbo = File.GetLastWriteTimeUtc(caminho);
            try
            {
                var serializador = new JavaScriptSerializer();
                // A file that deserializes to null becomes an empty register instead of failing.
                var cadastro = serializador.Deserialize<CadastroDeMateriais>(File.ReadAllText(caminho, System.Text.Encoding.UTF8))
                               ?? new CadastroDeMateriais();
                Normalizar(cadastro);
                return cadastro;
            }
            catch (Exception exc)
            {
                // Parse errors and normalization errors alike are rewrapped with the file path so
                // the user sees which file failed.
                throw new InvalidOperationException("Não foi possível ler o cadastro de materiais:\n" + caminho + "\n\n" + exc.Message, exc);
            }
        }

        public DateTime Salvar(CadastroDeMateriais cadastro, DateTime carimboDaLeitura, bool forcar)
        {
            if (cadastro == null)
            {
                throw new ArgumentNullException(nameof(cadastro));
            }
            string caminho = CaminhoDoArquivo();
            // Skipped when forcar is true or when the file has vanished since the read; in both
            // cases the write goes ahead.
            if (!forcar && File.Exists(caminho) && File.GetLastWriteTimeUtc(caminho) != carimboDaLeitura)
            {
                // Outro usuário gravou depois desta máquina abrir: avisa quem gravou e quando.
                string alteradoPor = null;
                string alteradoEm = null;
                try
                {
                    // Best-effort read, only to tell the user who saved last and when; if it
                    // fails, the exception carries nulls.
                    var cadastroAtual = new JavaScriptSerializer().Deserialize<CadastroDeMateriais>(File.ReadAllText(caminho, System.Text.Encoding.UTF8));
                    alteradoPor = cadastroAtual?.AlteradoPor;
                    alteradoEm = cadastroAtual?.AlteradoEm;
                }
                catch
                {
                }
                throw new ConflitoDeGravacaoException(alteradoPor, alteradoEm);
            }
            // Mutates the caller's object: entries with blank codes are dropped, duplicate codes
            // are removed and the list is re-sorted.
            Normalizar(cadastro);
            cadastro.AlteradoPor = Environment.UserName;
            cadastro.AlteradoEm = Projeto.Agora();
            string json = new JavaScriptSerializer().Serialize(cadastro);
            GravacaoSeguraDeArquivo.GravarTexto(caminho, json);
            // The caller must pass this new stamp to its next Salvar, or that save will see a
            // conflict.
            return File.GetLastWriteTimeUtc(caminho);
        }

        public MaterialDeCorte ObterOuPadrao(string codigo, string descricao, out bool cadastrado)
        {
            cadastrado = false;
            // Any failure, including an unready directory or an unreadable file, is swallowed and
            // ends in the default material with cadastrado left false.
            try
            {
                CadastroDeMateriais cadastro = Obter(out DateTime _);
                MaterialDeCorte material = cadastro.Buscar(codigo);
                if (material != null)
                {
                    cadastrado = true;
                    return material;
                }
            }
            catch
            {
            }
            return new MaterialDeCorte { Codigo = codigo, Descricao = descricao, LarguraMm = LarguraPadrao(), EspacamentoMm = 2, RotacoesGraus = MaterialDeCorte.RotacoesPadrao() };
        }

        private double LarguraPadrao()
        {
            try
            {
                var compartilhada = _diretorio.ObterConfiguracaoCompartilhada(out _);
                // A shared width of 0 or below, or any error while loading it, yields 1380.
                return compartilhada.LarguraPadraoDoMaterialMm > 0 ? compartilhada.LarguraPadraoDoMaterialMm : LarguraPadraoMm;
            }
            catch
            {
                return LarguraPadraoMm;
            }
        }

        public List<MaterialDeCorte> IncorporarDosMapas(IEnumerable<MapaDeCorte> mapas)
        {
            // Groups items by trimmed code, ignoring case, and keeps the first item with a
            // material description, or else the first item. For example, "AB1" with no description
            // and " ab1 " described as "Tecido" collapse to the second one.
            var itensComCodigo = (mapas ?? Enumerable.Empty<MapaDeCorte>())
                .Where(m => m != null)
                .SelectMany(mapa => mapa.ItensDeCorte().Select(item => new { Mapa = mapa, Item = item }))
                .Where(x => !string.IsNullOrWhiteSpace(x.Item.Codigo))
                .GroupBy(x => x.Item.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Item.Material)) ?? g.First())
                .ToList();
            if (itensComCodigo.Count == 0)
            {
                return new List<MaterialDeCorte>();
            }
            // Each attempt rereads the whole file and rebuilds the new entries from scratch, so a
            // concurrent save is merged and never overwritten.
            for (int tentativa = 1; ; tentativa++)
            {
                CadastroDeMateriais cadastro = Obter(out DateTime carimbo);
                var novos = new List<MaterialDeCorte>();
                bool bateuDescricao = false;
                // Zero means "not loaded yet". LarguraPadrao always returns a positive value, so
                // the shared configuration is read at most once per attempt.
                double larguraPadraoNoArquivo = 0;
                foreach (var item in itensComCodigo)
                {
                    string codigo = item.Item.Codigo.Trim();
                    string descricao = string.IsNullOrWhiteSpace(item.Item.Material) ? null : item.Item.Material.Trim();
                    MaterialDeCorte existente = cadastro.Buscar(codigo);
                    if (existente != null)
                    {
                        // Existing materials keep their settings; only a blank description is
                        // filled in, never overwritten.
                        if (string.IsNullOrWhiteSpace(existente.Descricao) && descricao != null)
                        {
                            existente.Descricao = descricao;
                            bateuDescricao = true;
                        }
                        continue;
                    }
                    if (larguraPadraoNoArquivo <= 0)
                    {
                        larguraPadraoNoArquivo = LarguraPadrao(); // carrega a compartilhada uma vez
                    }
                    // New entries are flagged PendenteDeConfiguracao and record which map and user
                    // imported them and when.
                    novos.Add(new MaterialDeCorte
                    {
                        Codigo = codigo,
                        Descricao = descricao,
                        LarguraMm = larguraPadraoNoArquivo,
                        EspacamentoMm = 2,
                        RotacoesGraus = MaterialDeCorte.RotacoesPadrao(),
                        Camadas = 1,
                        Unidade = UnidadesDeConsumo.Normalizar(item.Item.Unidade),
                        PendenteDeConfiguracao = true,
                        ImportadoDe = "mapa " + item.Mapa.Mapa + " · " + Projeto.Agora() + " · " + Environment.UserName,
                    });
                }
                if (novos.Count == 0 && !bateuDescricao)
                {
                    // Returns an empty list without saving, so the file's stamp stays unchanged
                    // and other users' pending saves do not conflict.
                    return novos; // tudo já existia: nada a gravar (evita trocar o carimbo à toa)
                }
                cadastro.Materiais.AddRange(novos);
                try
                {
                    Salvar(cadastro, carimbo, forcar: false);
                    return novos;
                }
                catch (ConflitoDeGravacaoException)
                {
                    // The first and second conflicts loop back to a fresh read; the third is
                    // rethrown to the caller.
                    if (tentativa >= 3)
                    {
                        throw;
                    }
                    // outro usuário gravou: relê e tenta de novo (o arquivo inteiro pode ter mudado)
                }
            }
        }

        private static void Normalizar(CadastroDeMateriais cadastro)
        {
            // Duplicate codes are compared after trimming and without regard to case, and the
            // first occurrence in file order wins; entries with null or blank codes are discarded.
            cadastro.Materiais = (cadastro.Materiais ?? new List<MaterialDeCorte>())
                .Where(m => m != null && !string.IsNullOrWhiteSpace(m.Codigo))
                .GroupBy(m => m.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(m => m.Codigo, StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (MaterialDeCorte material in cadastro.Materiais)
            {
                material.Codigo = material.Codigo.Trim();
                if (material.RotacoesGraus == null || material.RotacoesGraus.Count == 0)
                {
                    material.RotacoesGraus = MaterialDeCorte.RotacoesPadrao();
                }
                // Only negative spacing is reset to 2; zero is kept as a valid value.
                if (material.EspacamentoMm < 0)
                {
                    material.EspacamentoMm = 2;
                }
                // Layer counts below 1, such as a missing value that deserializes as 0, become 1.
                if (material.Camadas < 1)
                {
                    material.Camadas = 1;
                }
            }
        }
    }
}
