/*
 * Finds earlier cut maps whose nesting layout can be reused for another map, and copies that
 * layout and its recorded result over. Two maps match when they share model, numbering grouping,
 * pair grade and the set of per-material knife signatures (knife plus pieces per pair). Materials
 * are paired by knife signature rather than by code, so a code swap is carried along. Procurar
 * pairs each uncalculated map with the newest matching calculated map, and Aplicar turns one such
 * offer into a new layout file, result and history entry. ProcurarProntos scans map files for
 * cheaper stored layouts material by material, and CopiarPronto builds a partial result from a
 * match without writing anything. Both paths call TrocarMateriaisERefazerPcp, which moves each
 * copied material to the new code, shifts its ML for a different anchorage and recomputes the
 * comparison with this map's PCP.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;

namespace BridaRix.Application
{
    public static class ReaproveitamentoDeEncaixe
    {
        /// <summary>
        /// Prefix of the origin text passed to the history in Aplicar, followed by the source map
        /// number.
        /// </summary>
        public const string OrigemNoHistorico = "Reaproveitado do mapa ";
        public static List<Oferta> Procurar(IEnumerable<MapaEncontrado> novos, IList<MapaEncontrado> todos,
            CadastroDeMateriais cadastro, HistoricoDeEncaixesService historico, double ancoragemGeralMm = 25)
        {
            var ofertas = new List<Oferta>();
            // Candidates are sorted by CalculadoEm as an ordinal string, newest first, so with the
            // break below the most recently calculated matching map wins. Maps whose signature is
            // null (ambiguous knives, excluded kinds, empty grade) are dropped here once instead
            // of once per new map.
            var origens = (todos ?? new List<MapaEncontrado>())
                .Where(m => PodeSerOrigem(m))
                .Select(m => new { Mapa = m, Assinatura = Assinatura(m.Mapa) })
                .Where(c => c.Assinatura != null)
                .OrderByDescending(c => c.Mapa.Mapa.Resultado.CalculadoEm ?? "", StringComparer.Ordinal)
                .ToList();
            foreach (var novo in novos ?? Enumerable.Empty<MapaEncontrado>())
            {
                // Any exception while examining one new map only leaves that map without an offer;
                // the other maps are still processed.
                try
                {
                    if (novo?.Mapa == null || novo.Mapa.Resultado != null) continue;
                    var assinaturaNova = Assinatura(novo.Mapa);
                    if (assinaturaNova == null) continue;
                    foreach (var origem in origens)
                    {
                        // A map cannot be offered as its own origin, even when it is listed twice
                        // under paths that differ only in case or relative form.
                        if (origem.Assinatura != assinaturaNova || MesmoArquivo(origem.Mapa.Arquivo, novo.Arquivo)) continue;
                        var ligacao = LigarMateriais(origem.Mapa.Mapa, novo.Mapa);
                        if (ligacao == null) continue;
                        // The history record may be null; ParametrosIguais then decides on width
                        // and layers alone.
                        var registro = RegistroAtivo(origem.Mapa.Mapa, historico);
                        if (!ParametrosIguais(origem.Mapa.Mapa.Resultado, registro, ligacao, cadastro)) continue;
                        var oferta = new Oferta { Novo = novo, Origem = origem.Mapa, RegistroDaOrigem = registro, Materiais = ligacao };
                        foreach (var m in origem.Mapa.Mapa.Resultado.Materiais)
                        {
                            // Keys are the origin's normalized codes, but the anchorage comes from
                            // the catalog entry of the linked code in the new map. It falls back
                            // to the general value and is clamped at zero. Every origin material
                            // has an entry here because LigarMateriais returned non-null for this
                            // same list.
                            var cadM = cadastro?.Buscar(ligacao[Chave(m.Codigo)][0].Codigo);
                            oferta.Ancoragens[Chave(m.Codigo)] = Math.Max(0, cadM?.AncoragemMm ?? ancoragemGeralMm);
                        }
                        foreach (var m in origem.Mapa.Mapa.Resultado.Materiais)
                        {
                            var i = ligacao[Chave(m.Codigo)][0];
                            // Only codes that differ after normalization count as swaps; for
                            // example, origin 'ab 1' linked to 'AB 1' is not listed.
                            if (Chave(i.Codigo) != Chave(m.Codigo)) oferta.Trocas.Add((m.Codigo + " " + m.Material).Trim() + " → " + (i.Codigo + " " + i.Material).Trim());
                        }
                        ofertas.Add(oferta);
                        // Stop after the first, and therefore newest, matching origin.
                        break;
                    }
                }
                catch (Exception) { }
            }
            return ofertas;
        }
        /// <summary>
        /// A map can serve as origin only when its recorded result is complete: not cancelled, at
        /// least one material, every material with a calculated ML, no leftovers used, and a layout
        /// file that exists on disk.
        /// </summary>
        private static bool PodeSerOrigem(MapaEncontrado m)
        {
            var r = m?.Mapa?.Resultado;
            if (r == null || r.Cancelado || r.Materiais == null || r.Materiais.Count == 0) return false;
            if (!r.Materiais.All(x => x.MlCalculado.HasValue)) return false;
            if (r.SobrasUsadas != null && r.SobrasUsadas.Count > 0) return false;
            return !string.IsNullOrWhiteSpace(r.ArquivoDoEncaixe) && File.Exists(r.ArquivoDoEncaixe);
        }
        /// <summary>
        /// Full signature: the base signature followed by the sorted knife-group keys, one per
        /// line. Material codes are not part of it, so maps that differ only in which material cuts
        /// a knife group still match. The result is null when the base is null or the knife
        /// grouping is empty or ambiguous.
        /// </summary>
        public static string Assinatura(MapaDeCorte m)
        {
            var basico = AssinaturaBase(m);
            if (basico == null) return null;
            var facas = GruposDeFacas(m).Keys.OrderBy(s => s, StringComparer.Ordinal).ToList();
            return facas.Count == 0 ? null : string.Join("\n", new[] { basico }.Concat(facas));
        }
        /// <summary>
        /// Returns null for maps without a model, for conference, reposition and grouped maps, for
        /// maps with Retalhos and for an empty grade. Grade entries keep only positive pairs,
        /// merged per numbering and sorted, so entries 38:2, 38:3 and 39:0 give grade=38:5. A null
        /// grouping or start renders as empty text, so a lone '/' means both are unset.
        /// </summary>
        public static string AssinaturaBase(MapaDeCorte m)
        {
            if (m == null || string.IsNullOrWhiteSpace(m.Modelo)) return null;
            if (MapaDeConferencia.Eh(m) || MapaDeReposicao.Eh(m) || MapaAgrupado.Eh(m)) return null;
            if (m.Retalhos != null && m.Retalhos.Count > 0) return null;
            var grade = (m.Grade ?? new List<ItemDaGrade>()).Where(g => g.Pares > 0)
                .GroupBy(g => g.Numeracao).OrderBy(g => g.Key)
                .Select(g => string.Format("{0}:{1}", g.Key, g.Sum(x => x.Pares))).ToList();
            if (grade.Count == 0) return null;
            return string.Join("\n", new[]
            {
                "modelo=" + Normalizar(m.Modelo),
                "agrupamento=" + m.AgrupamentoDaNumeracao?.ToString(Inv) + "/" + m.InicioDoAgrupamento?.ToString(Inv),
                "grade=" + string.Join(",", grade),
            });
        }
        /// <summary>
        /// Codes are compared through Normalizar everywhere, so case and extra spaces don't matter.
        /// </summary>
        private static string Chave(string codigo) { return Normalizar(codigo); }
        /// <summary>
        /// Knife identity within a material is the normalized knife name plus pieces per pair in
        /// the invariant culture; a null count leaves the part after '|' empty.
        /// </summary>
        private static string AssinaturaDaFaca(ItemDoMapa i) { return Normalizar(i.Faca) + "|" + i.PecasPorPar?.ToString(Inv); }
        /// <summary>
        /// Groups cutting items by normalized material code and keys each group by the sorted,
        /// ';'-joined knife signatures of its items. If two materials produce the same key they
        /// could not be told apart when linking. The whole result then becomes empty, which
        /// Assinatura and LigarMateriais treat as no match.
        /// </summary>
        private static Dictionary<string, List<ItemDoMapa>> GruposDeFacas(MapaDeCorte m)
        {
            var grupos = new Dictionary<string, List<ItemDoMapa>>(StringComparer.Ordinal);
            foreach (var g in m.ItensDeCorte().GroupBy(i => Chave(i.Codigo)))
            {
                var assinatura = string.Join(";", g.Select(AssinaturaDaFaca).OrderBy(x => x, StringComparer.Ordinal));
                if (grupos.ContainsKey(assinatura))
                {
                    return new Dictionary<string, List<ItemDoMapa>>();
                }
                grupos[assinatura] = g.ToList();
            }
            return grupos;
        }
        /// <summary>
        /// Maps each origin material, by normalized code, to the item group of the new map that has
        /// the same knife-group key. Returns null when either side's grouping is empty or
        /// ambiguous, or when any origin material has no cutting items or no counterpart, so a
        /// partial link is never returned. Requires origem.Resultado.Materiais to be non-null.
        /// </summary>
        private static Dictionary<string, List<ItemDoMapa>> LigarMateriais(MapaDeCorte origem, MapaDeCorte novo)
        {
            var g1 = GruposDeFacas(origem);
            var g2 = GruposDeFacas(novo);
            if (g1.Count == 0 || g2.Count == 0) return null;
            // Each group holds items of a single normalized code, so the first item's code
            // identifies the group and the keys are unique.
            var codigoAssinatura = g1.ToDictionary(g => Chave(g.Value[0].Codigo), g => g.Key);
            var ligacao = new Dictionary<string, List<ItemDoMapa>>(StringComparer.Ordinal);
            foreach (var m in origem.Resultado.Materiais)
            {
                string assinatura;
                List<ItemDoMapa> grupo;
                if (!codigoAssinatura.TryGetValue(Chave(m.Codigo), out assinatura) || !g2.TryGetValue(assinatura, out grupo)) return null;
                ligacao[Chave(m.Codigo)] = grupo;
            }
            return ligacao;
        }
        private static string Normalizar(string texto) { return string.Join(" ", (texto ?? "").Trim().ToUpperInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)); }
        /// <summary>
        /// Returns the history entry whose Id equals the result's IdDoHistorico. It returns null
        /// when there is no history, no id or no match, or when listing throws.
        /// </summary>
        private static RegistroDeEncaixe RegistroAtivo(MapaDeCorte mapa, HistoricoDeEncaixesService historico)
        {
            var id = mapa?.Resultado?.IdDoHistorico;
            if (historico == null || string.IsNullOrWhiteSpace(id)) return null;
            try { return historico.Listar(mapa).FirstOrDefault(r => r.Id == id); } catch (Exception) { return null; }
        }
        /// <summary>
        /// Without a catalog nothing can be verified, so no reuse is allowed. Every origin material
        /// must pass using the code it is linked to in the new map.
        /// </summary>
        private static bool ParametrosIguais(ResultadoGravadoDoMapa resultado, RegistroDeEncaixe registro,
            Dictionary<string, List<ItemDoMapa>> ligacao, CadastroDeMateriais cadastro)
        {
            if (cadastro == null) return false;
            foreach (var m in resultado.Materiais)
            {
                if (!ParametrosDoMaterialIguais(m, registro, ligacao[Chave(m.Codigo)][0].Codigo, cadastro)) return false;
            }
            return true;
        }
        /// <summary>
        /// Checks the new code's catalog entry against what the stored result was calculated with:
        /// width within 0.5 mm and the same layer count, where zero or a negative count counts as
        /// 1. Spacing and rotations are checked only when the history record has parameters for the
        /// origin code, matched trimmed and case-insensitive. Without those parameters, the width
        /// and layer test alone decides.
        /// </summary>
        private static bool ParametrosDoMaterialIguais(ResultadoGravadoDoMaterial m, RegistroDeEncaixe registro,
            string codigoNovo, CadastroDeMateriais cadastro)
        {
            var cad = cadastro?.Buscar(codigoNovo);
            if (cad == null) return false;
            if (Math.Abs(cad.LarguraMm - m.LarguraMm) > 0.5) return false;
            if (Math.Max(1, cad.Camadas) != Math.Max(1, m.Camadas)) return false;
            var guardado = registro?.Parametros?.Materiais?.FirstOrDefault(x => string.Equals((x.Codigo ?? "").Trim(), (m.Codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (guardado == null) return true;
            // Spacing must agree within 0.01 mm.
            if (Math.Abs(cad.EspacamentoMm - guardado.EspacamentoMm) > 0.01) return false;
            // Rotations are compared as sets rounded to two decimals, so order and duplicates
            // don't matter and 90.001 equals 90; a null list counts as empty.
            var r1 = new HashSet<double>((cad.RotacoesGraus ?? new List<double>()).Select(r => Math.Round(r, 2)));
            var r2 = new HashSet<double>((guardado.RotacoesGraus ?? new List<double>()).Select(r => Math.Round(r, 2)));
            return r1.SetEquals(r2);
        }
        /// <summary>
        /// Expects an offer from Procurar. The new map is read again so that changes since the
        /// search are caught. It is left untouched if it already has a result, and an exception is
        /// thrown if it is unreadable, its signature no longer matches or its materials can no
        /// longer be linked. The read time is passed on to SalvarMapa at the end.
        /// </summary>
        public static void Aplicar(Oferta oferta, IMapasDeCorteService mapas, string pastaDoProjeto, HistoricoDeEncaixesService historico)
        {
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var origem = oferta.Origem.Mapa;
            DateTime lidoEm;
            var novoMapa = mapas.LerMapa(oferta.Novo.Arquivo, out lidoEm);
            var novo = novoMapa?.Mapa ?? throw new InvalidOperationException(novoMapa?.Erro ?? "Mapa ilegível.");
            if (novo.Resultado != null) return;
            if (Assinatura(novo) != Assinatura(origem)) throw new InvalidOperationException("O mapa mudou e não é mais igual ao de origem.");
            var ligacao = LigarMateriais(origem, novo) ?? throw new InvalidOperationException("Não deu para ligar os materiais pelas facas.");
            // Only the parsed copy of the origin layout is changed; the origin file itself is
            // never written here.
            var layout = js.Deserialize<LayoutDoEncaixe>(File.ReadAllText(origem.Resultado.ArquivoDoEncaixe, Encoding.UTF8));
            layout.Mapa = novo.Mapa;
            layout.Talao = novo.Talao;
            // Pages are renamed to the linked group's first code and material; pages whose code is
            // not linked keep their origin values.
            foreach (var pagina in layout.Paginas)
            {
                List<ItemDoMapa> grupo;
                if (ligacao.TryGetValue(Chave(pagina.Codigo), out grupo))
                {
                    pagina.Codigo = grupo[0].Codigo;
                    pagina.Material = grupo[0].Material;
                }
            }
            // The copied layout gets its own file in the origin's folder, so the two maps do not
            // share one layout file.
            var caminhoLayout = CaminhoDoLayout(origem.Resultado.ArquivoDoEncaixe, origem.Mapa, novo.Mapa);
            File.WriteAllText(caminhoLayout, js.Serialize(layout), new UTF8Encoding(false));
            // The serialize and deserialize round trip gives a deep copy of the origin result, so
            // the edits below don't reach the origin map held in the offer.
            var r = js.Deserialize<ResultadoGravadoDoMapa>(js.Serialize(origem.Resultado));
            // Cut files, the cut document, the report and the history id belong to the origin's
            // calculation and are cleared; the layout path points to the new copy.
            r.ArquivosDeCorte = new List<ArquivoDeCorteGerado>();
            r.DocumentoDeCorte = null;
            r.DocumentoDeCorteSalvoEm = null;
            r.Relatorio = null;
            r.IdDoHistorico = null;
            r.ArquivoDoEncaixe = caminhoLayout;
            r.ReaproveitadoDe = origem.Mapa;
            // Runs before the notice is built, because the notice lists the swaps and anchorage
            // changes this call returns.
            var trocas = TrocarMateriaisERefazerPcp(r, ligacao, origem.Mapa, oferta.Ancoragens);
            // The reuse notice goes first, ahead of the warnings copied from the origin.
            r.Avisos = r.Avisos ?? new List<string>();
            r.Avisos.Insert(0, "Encaixe reaproveitado do mapa " + origem.Mapa
                + (string.IsNullOrWhiteSpace(origem.Talao) ? "" : " (talão " + origem.Talao + ")")
                + ", calculado em " + Data(origem.Resultado.CalculadoEm)
                + " - mapa igual (mesmo modelo, grade, facas e peças)"
                + (trocas.Count > 0 ? "; " + string.Join("; ", trocas) : "")
                + ". Se o desenho do modelo mudou desde então, calcule de novo.");
            novo.Resultado = r;
            // The assembly strategy is deep-copied from the origin only when the new map has none.
            if (novo.Estrategia == null && origem.Estrategia != null) novo.Estrategia = js.Deserialize<EstrategiaDeMontagem>(js.Serialize(origem.Estrategia));
            // Pieces without a type take the type used by origin items with the same knife
            // signature; for each signature, the first origin item that has a type decides.
            var tipoPorFaca = origem.ItensDeCorte().Where(i => !string.IsNullOrWhiteSpace(i.TipoDePeca))
                .GroupBy(AssinaturaDaFaca).ToDictionary(g => g.Key, g => g.First().TipoDePeca);
            foreach (var item in novo.ItensDeCorte().Where(i => string.IsNullOrWhiteSpace(i.TipoDePeca)))
            {
                string tipo;
                if (tipoPorFaca.TryGetValue(AssinaturaDaFaca(item), out tipo)) item.TipoDePeca = tipo;
            }
            if (historico != null)
            {
                try
                {
                    // A Guid is assigned when the map has none, so the map carries one when it is
                    // handed to the history.
                    if (string.IsNullOrWhiteSpace(novo.Guid)) novo.Guid = Guid.NewGuid().ToString();
                    // Reuses the origin's stored parameters when its record was found; otherwise
                    // builds them from the copied result and the map's strategy.
                    var parametros = oferta.RegistroDaOrigem?.Parametros ?? new ParametrosDoEncaixe
                    {
                        PorMaterial = true, Estrategia = novo.Estrategia,
                        ToleranciaPercentual = r.ToleranciaPercentual, ModeloNoDesenho = r.ModeloNoDesenho,
                        Agrupamento = r.NumeracaoAgrupada,
                    };
                    // A failed write leaves the reuse in place but clears IdDoHistorico, so the
                    // saved result carries no history id.
                    historico.Gravar(novo, r, layout, parametros, true, OrigemNoHistorico + origem.Mapa);
                }
                catch (Exception) { r.IdDoHistorico = null; }
            }
            // The map is saved even when recording in the history failed.
            mapas.SalvarMapa(pastaDoProjeto, novo, oferta.Novo.Arquivo, lidoEm, false);
        }
        /// <summary>
        /// Scans the production map files for calculated layouts that can replace this map's, one
        /// material at a time. The map only needs the same base signature. Each candidate material
        /// is linked by knife signature and must pass the parameter check; when this map already
        /// has a usable ML for the linked code, it must also beat that value. Returns at most
        /// maximo results (at least one), ranked by material count, then lower total ML, then
        /// newest calculation. An error outside a single file returns what was gathered so far.
        /// </summary>
        public static List<EncaixePronto> ProcurarProntos(MapaDeCorte mapa, PastasDaProducao producao,
            CadastroDeMateriais cadastro, HistoricoDeEncaixesService historico, double ancoragemGeralMm,
            ICollection<string> codigosPermitidos = null, int maximo = 5)
        {
            var achados = new List<EncaixePronto>();
            try
            {
                var basico = AssinaturaBase(mapa);
                if (basico == null || cadastro == null || producao == null) return achados;
                var gruposAtuais = GruposDeFacas(mapa);
                if (gruposAtuais.Count == 0) return achados;
                var assinaturaAtual = Assinatura(mapa);
                // A null list allows every code; otherwise codes are compared normalized.
                var permitidos = codigosPermitidos == null ? null : new HashSet<string>(codigosPermitidos.Select(Chave), StringComparer.Ordinal);
                var incompleto = SituacaoDoEncaixe.Incompleto.ToString();
                // These are the ML values this map already has; a missing or cancelled result
                // means every linked material counts as having no layout yet.
                var materiaisAtuais = mapa.Resultado == null || mapa.Resultado.Cancelado
                    ? new List<ResultadoGravadoDoMaterial>()
                    : mapa.Resultado.Materiais ?? new List<ResultadoGravadoDoMaterial>();
                var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                foreach (var caminho in producao.ArquivosDeMapa("Mapa-*.json"))
                {
                    try
                    {
                        MapaDeCorte candidato;
                        // Sharing read, write and delete lets the file be opened while other
                        // handles hold it for writing or deletion; any failure skips only this
                        // file.
                        using (var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var sr = new StreamReader(fs, Encoding.UTF8))
                            candidato = js.Deserialize<MapaDeCorte>(sr.ReadToEnd());
                        var r = candidato?.Resultado;
                        if (r == null || r.Cancelado || r.Materiais == null || r.Materiais.Count == 0) continue;
                        // Skips the map itself, matched by Guid (only when this map has one) or by
                        // normalized map number.
                        if (!string.IsNullOrEmpty(mapa.Guid) && string.Equals(candidato.Guid, mapa.Guid, StringComparison.OrdinalIgnoreCase)) continue;
                        if (Normalizar(candidato.Mapa) == Normalizar(mapa.Mapa)) continue;
                        if (AssinaturaBase(candidato) != basico) continue;
                        // The relocated layout path is written back onto the candidate, which is
                        // kept as the origin, so CopiarPronto later reads the relocated file.
                        r.ArquivoDoEncaixe = producao.Relocalizar(r.ArquivoDoEncaixe);
                        if (string.IsNullOrWhiteSpace(r.ArquivoDoEncaixe) || !File.Exists(r.ArquivoDoEncaixe)) continue;
                        var gruposAntigos = GruposDeFacas(candidato);
                        if (gruposAntigos.Count == 0) continue;
                        // Maps normalized origin code to knife-group key, as in LigarMateriais,
                        // but here a missing link drops only that material instead of the whole
                        // candidate.
                        var codigoAssinatura = gruposAntigos.ToDictionary(g => Chave(g.Value[0].Codigo), g => g.Key);
                        var layout = js.Deserialize<LayoutDoEncaixe>(File.ReadAllText(r.ArquivoDoEncaixe, Encoding.UTF8));
                        if (layout?.Paginas == null || layout.Paginas.Count == 0) continue;
                        var registro = RegistroAtivo(candidato, historico);
                        var pronto = new EncaixePronto { Origem = new MapaEncontrado { Arquivo = caminho, Mapa = candidato }, RegistroDaOrigem = registro };
                        foreach (var m in r.Materiais)
                        {
                            // Uncalculated or incomplete materials and those cut from leftovers
                            // are not offered, while the rest of the same candidate still can be.
                            if (m.MlCalculado == null || m.Situacao == incompleto) continue;
                            if (r.SobrasUsadas != null && r.SobrasUsadas.Any(s => Chave(s.Codigo) == Chave(m.Codigo))) continue;
                            string assinaturaAntiga;
                            List<ItemDoMapa> grupoAtual;
                            if (!codigoAssinatura.TryGetValue(Chave(m.Codigo), out assinaturaAntiga)
                                || !gruposAtuais.TryGetValue(assinaturaAntiga, out grupoAtual)) continue;
                            var codigoNovo = grupoAtual[0].Codigo;
                            if (permitidos != null && !permitidos.Contains(Chave(codigoNovo))) continue;
                            // The layout must contain pages for the material, since CopiarPronto
                            // keeps only those pages.
                            if (!layout.Paginas.Any(p => Chave(p.Codigo) == Chave(m.Codigo))) continue;
                            if (!ParametrosDoMaterialIguais(m, registro, codigoNovo, cadastro)) continue;
                            var cad = cadastro.Buscar(codigoNovo);
                            // Anchorage comes from the new code's catalog entry, else the general
                            // value, never below zero. The stored ML is shifted to that anchorage
                            // before comparing.
                            var ancoragem = Math.Max(0, cad?.AncoragemMm ?? ancoragemGeralMm);
                            var ml = MlComAncoragem(m, ancoragem);
                            var atual = materiaisAtuais.FirstOrDefault(x => Chave(x.Codigo) == Chave(codigoNovo));
                            var temAtual = atual != null && atual.Situacao != incompleto && atual.MlCalculado != null;
                            // A material is offered only when it saves more than 0.00005 ML over a
                            // usable current value. For example, a current 12.000 rejects 11.99996
                            // but accepts 11.9999.
                            if (temAtual && ml >= atual.MlCalculado.Value - 0.00005) continue;
                            pronto.Materiais[Chave(m.Codigo)] = grupoAtual;
                            pronto.Ancoragens[Chave(m.Codigo)] = ancoragem;
                            pronto.TotalMl += ml;
                            // PCP is summed over the linked items at the stored material width.
                            var pcp = grupoAtual.Sum(i => i.PcpEmMl(m.LarguraMm));
                            var linha = codigoNovo + " " + ml.ToString("0.000", PtBr) + " ML";
                            // Signed relative difference to PCP with one decimal in pt-BR; an ML
                            // of 10.5 against a PCP of 10 gives +5,0%.
                            if (pcp > 0) linha += " (" + ((ml - pcp) / pcp).ToString("+0.0%;-0.0%", PtBr) + " do PCP)";
                            linha += !temAtual ? ", hoje sem encaixe" : ", hoje " + atual.MlCalculado.Value.ToString("0.000", PtBr);
                            pronto.Linhas.Add(linha);
                        }
                        if (pronto.Materiais.Count == 0) continue;
                        // A whole-map match needs the full signatures to agree and every candidate
                        // material to be taken.
                        pronto.MapaInteiro = assinaturaAtual != null && assinaturaAtual == Assinatura(candidato) && pronto.Materiais.Count == r.Materiais.Count;
                        achados.Add(pronto);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            // CalculadoEm is compared as an ordinal string, which follows time order for the
            // yyyy-MM-dd HH:mm:ss form that Data parses.
            return achados
                .OrderByDescending(p => p.Materiais.Count).ThenBy(p => p.TotalMl).ThenByDescending(p => p.Origem.Mapa.Resultado.CalculadoEm ?? "", StringComparer.Ordinal)
                .Take(Math.Max(1, maximo)).ToList();
        }
        /// <summary>
        /// Moves a stored ML to another anchorage. Each piece has two ends, so the ML changes by 2
        /// × difference / 1000 per piece. Pieces are the layer count (at least 1) when a length is
        /// stored, plus one for a complement. For example, stored 25 mm, new 30 mm, 2 layers and a
        /// complement give 3 pieces, and 10.000 becomes 10.030.
        /// </summary>
        private static double MlComAncoragem(ResultadoGravadoDoMaterial m, double ancoragem)
        {
            var ml = m.MlCalculado ?? 0;
            // An anchorage equal within 1e-9 returns the stored ML unchanged; a missing ML counts
            // as 0.
            if (Math.Abs(ancoragem - m.AncoragemMm) < 1e-9) return ml;
            var pedacos = (m.ComprimentoMm.HasValue ? Math.Max(1, m.Camadas) : 0) + (m.ComprimentoComplementoMm.HasValue ? 1 : 0);
            return ml + 2.0 * (ancoragem - m.AncoragemMm) / 1000.0 * pedacos;
        }
        /// <summary>
        /// Builds a result for mapa from a ProcurarProntos match, reading the origin layout but
        /// writing nothing. Only pages, materials and knife rows of linked materials are kept,
        /// renamed to the current codes. The layout is returned through the out parameter.
        /// ArquivoDoEncaixe stays null, as do cut files, the document, the report, the history id
        /// and the leftovers. Throws when no linked material still has pages in the origin layout.
        /// </summary>
        public static ResultadoGravadoDoMapa CopiarPronto(EncaixePronto pronto, MapaDeCorte mapa, out LayoutDoEncaixe layout)
        {
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var origem = pronto.Origem.Mapa;
            layout = js.Deserialize<LayoutDoEncaixe>(File.ReadAllText(origem.Resultado.ArquivoDoEncaixe, Encoding.UTF8));
            layout.Mapa = mapa.Mapa;
            layout.Talao = mapa.Talao;
            // Pages are filtered by the origin codes kept in the match, so unmatched materials are
            // dropped rather than copied.
            layout.Paginas = layout.Paginas.Where(p => pronto.Materiais.ContainsKey(Chave(p.Codigo))).ToList();
            foreach (var pagina in layout.Paginas)
            {
                var grupo = pronto.Materiais[Chave(pagina.Codigo)];
                pagina.Codigo = grupo[0].Codigo;
                pagina.Material = grupo[0].Material;
            }
            if (layout.Paginas.Count == 0) throw new InvalidOperationException("A montagem do mapa " + origem.Mapa + " não tem mais esses materiais.");
            // A deep copy through JSON, so the origin held in the match is not changed.
            var r = js.Deserialize<ResultadoGravadoDoMapa>(js.Serialize(origem.Resultado));
            r.Materiais = r.Materiais.Where(m => pronto.Materiais.ContainsKey(Chave(m.Codigo))).ToList();
            r.Facas = (r.Facas ?? new List<ResultadoGravadoDaFaca>()).Where(f => pronto.Materiais.ContainsKey(Chave(f.Codigo))).ToList();
            r.ArquivosDeCorte = new List<ArquivoDeCorteGerado>();
            r.DocumentoDeCorte = null;
            r.DocumentoDeCorteSalvoEm = null;
            r.Relatorio = null;
            r.IdDoHistorico = null;
            r.ArquivoDoEncaixe = null;
            r.SobrasUsadas = null;
            r.ReaproveitadoDe = origem.Mapa;
            var trocas = TrocarMateriaisERefazerPcp(r, pronto.Materiais, origem.Mapa, pronto.Ancoragens);
            // Unlike Aplicar, the origin's warnings are replaced by a single notice, which lists
            // the kept codes after the swap.
            r.Avisos = new List<string>
            {
                "Encaixe pronto aproveitado do mapa " + origem.Mapa
                + (string.IsNullOrWhiteSpace(origem.Talao) ? "" : " (talão " + origem.Talao + ")")
                + ", calculado em " + Data(origem.Resultado.CalculadoEm)
                + " - mesmo modelo, grade e peças (" + string.Join(", ", r.Materiais.Select(m => m.Codigo)) + ")"
                + (trocas.Count > 0 ? "; " + string.Join("; ", trocas) : "")
                + ". Se o desenho do modelo mudou desde então, calcule de novo.",
            };
            return r;
        }
        /// <summary>
        /// Fills empty piece types in destino from origin items with the same knife signature and
        /// returns how many items were filled. Items that already have a type are left alone, and
        /// the first typed origin item per signature decides.
        /// </summary>
        public static int CopiarVinculos(MapaDeCorte origem, MapaDeCorte destino)
        {
            var porFaca = origem.ItensDeCorte().Where(i => !string.IsNullOrWhiteSpace(i.TipoDePeca))
                .GroupBy(AssinaturaDaFaca).ToDictionary(g => g.Key, g => g.First().TipoDePeca);
            int n = 0;
            foreach (var item in destino.ItensDeCorte().Where(i => string.IsNullOrWhiteSpace(i.TipoDePeca)))
            {
                string tipo;
                if (porFaca.TryGetValue(AssinaturaDaFaca(item), out tipo)) { item.TipoDePeca = tipo; n++; }
            }
            return n;
        }
        /// <summary>
        /// Handles each result material linked in ligacao. It shifts the ML when a given anchorage
        /// differs, moves the material and its knife rows to the linked group's first code and
        /// material, and recomputes the PCP comparison against this map's items. Materials with no
        /// link are left as they are. Returns one readable line per anchorage change and per code
        /// swap.
        /// </summary>
        private static List<string> TrocarMateriaisERefazerPcp(ResultadoGravadoDoMapa r,
            Dictionary<string, List<ItemDoMapa>> ligacao, string mapaDeOrigem, Dictionary<string, double> ancoragens = null)
        {
            var trocados = new List<string>();
            foreach (var m in r.Materiais)
            {
                List<ItemDoMapa> grupo;
                if (!ligacao.TryGetValue(Chave(m.Codigo), out grupo)) continue;
                var ancoragemMudou = false;
                if (ancoragens != null && ancoragens.TryGetValue(Chave(m.Codigo), out var novaAncoragem)
                    && Math.Abs(novaAncoragem - m.AncoragemMm) > 1e-9)
                {
                    // Both ends of every piece change, hence twice the difference, divided by 1000
                    // from mm. The complement is a single piece.
                    var deltaPorMetro = 2.0 * (novaAncoragem - m.AncoragemMm) / 1000.0;
                    var pedacos = (m.ComprimentoMm.HasValue ? Math.Max(1, m.Camadas) : 0) +
                                  (m.ComprimentoComplementoMm.HasValue ? 1 : 0);
                    if (m.MlCalculado.HasValue) m.MlCalculado = m.MlCalculado.Value + deltaPorMetro * pedacos;
                    if (m.MlComplemento.HasValue && m.ComprimentoComplementoMm.HasValue) m.MlComplemento = m.MlComplemento.Value + deltaPorMetro;
                    trocados.Add("ancoragem de " + m.Codigo + " ajustada de " + m.AncoragemMm.ToString("0.#", PtBr)
                        + " para " + novaAncoragem.ToString("0.#", PtBr) + " mm por ponta");
                    m.AncoragemMm = novaAncoragem;
                    ancoragemMudou = true;
                }
                // Captured before the fields are overwritten below, for the swap message.
                var valorAntes = (m.Codigo + " " + m.Material).Trim();
                var mudouCodigo = Chave(grupo[0].Codigo) != Chave(m.Codigo);
                foreach (var f in r.Facas.Where(f => Chave(f.Codigo) == Chave(m.Codigo)))
                {
                    // Knife rows are matched to the new items by normalized knife name; a row with
                    // no such item only gets its code changed.
                    var item = grupo.FirstOrDefault(i => Normalizar(i.Faca) == Normalizar(f.Faca));
                    f.Codigo = grupo[0].Codigo;
                    if (item != null)
                    {
                        f.Unidade = UnidadesDeConsumo.Normalizar(item.Unidade);
                        // A knife row uses its own width for PCP when positive, otherwise the
                        // material width. Its calculated value is not shifted here, so only a PCP
                        // change triggers a new comparison.
                        RefazerComparacao(f.MlCalculado, item.PcpEmMl(f.LarguraMm > 0 ? f.LarguraMm : m.LarguraMm),
                            r.ToleranciaPercentual, f.Situacao, f.MlPcp, mapaDeOrigem,
                            (pcp, sit, dif, msg) => { f.MlPcp = pcp; f.Situacao = sit; f.Diferenca = dif; if (msg != null) f.Mensagem = msg; },
                            false);
                    }
                }
                m.Codigo = grupo[0].Codigo;
                m.Material = grupo[0].Material;
                // The unit becomes M2 when UnidadesDeConsumo.EhMetroQuadrado holds for any linked
                // item, otherwise ML.
                m.Unidade = grupo.Any(i => UnidadesDeConsumo.EhMetroQuadrado(i.Unidade)) ? "M2" : "ML";
                // The anchorage flag forces a new comparison even when PCP is unchanged, because
                // the ML moved.
                RefazerComparacao(m.MlCalculado, grupo.Sum(i => i.PcpEmMl(m.LarguraMm)), r.ToleranciaPercentual,
                    m.Situacao, m.MlPcp, mapaDeOrigem,
                    (pcp, sit, dif, msg) => { m.MlPcp = pcp; m.Situacao = sit; m.Diferenca = dif; if (msg != null) m.Mensagem = msg; },
                    ancoragemMudou);
                if (mudouCodigo) trocados.Add("material trocado: " + valorAntes + " → " + (m.Codigo + " " + m.Material).Trim() + " (consumo do PCP deste mapa)");
            }
            return trocados;
        }
        /// <summary>
        /// Writes new PCP, situation and difference through gravar onto the material or knife row.
        /// Nothing is written when PCP is unchanged within 1e-9 and the calculated value did not
        /// change. With no calculated value or an incomplete situation, only PCP and the relative
        /// difference are written and the situation and message are kept. For example, 10.5 against
        /// a PCP of 10 gives 0.05, and a zero PCP gives no difference.
        /// </summary>
        private static void RefazerComparacao(double? calculado, double pcpNovo, double tolerancia, string situacaoAntes, double pcpAntes, string mapaDeOrigem,
            Action<double, string, double?, string> gravar, bool calculadoMudou)
        {
            if (Math.Abs(pcpNovo - pcpAntes) < 1e-9 && !calculadoMudou) return;
            if (!calculado.HasValue || situacaoAntes == SituacaoDoEncaixe.Incompleto.ToString())
            {
                gravar(pcpNovo, situacaoAntes, calculado.HasValue && pcpNovo > 0 ? (calculado.Value - pcpNovo) / pcpNovo : (double?)null, null);
                return;
            }
            double? diferenca;
            var sit = ComparacaoComPcp.Avaliar(calculado.Value, pcpNovo, tolerancia, out diferenca);
            // The message names the origin map because the ML comes from its layout while the PCP
            // comes from this map.
            gravar(pcpNovo, sit.ToString(), diferenca, EncaixeDoMapaService.MensagemDaComparacao(sit, diferenca, null)
                + " Encaixe do mapa " + mapaDeOrigem + ", PCP deste mapa.");
        }
        /// <summary>
        /// Names the copied layout after the new map. The origin map's base file name inside the
        /// layout name is replaced by the new one; when it doesn't appear, the name becomes the new
        /// base plus _encaixe.json. Invalid file name characters become '_'. If the result is still
        /// the origin's own path, six hex digits of a new Guid are appended so the origin layout is
        /// not written over.
        /// </summary>
        private static string CaminhoDoLayout(string layoutDaOrigem, string numeroDaOrigem, string numeroNovo)
        {
            var pasta = Path.GetDirectoryName(layoutDaOrigem);
            var nomeAntigo = Path.GetFileName(layoutDaOrigem);
            var baseAntiga = Path.GetFileNameWithoutExtension(MapaDeCorte.NomeDoArquivo(numeroDaOrigem));
            var baseNova = Path.GetFileNameWithoutExtension(MapaDeCorte.NomeDoArquivo(numeroNovo));
            var nome = nomeAntigo.IndexOf(baseAntiga, StringComparison.OrdinalIgnoreCase) >= 0
                ? nomeAntigo.Replace(baseAntiga, baseNova)
                : baseNova + "_encaixe.json";
            foreach (var c in Path.GetInvalidFileNameChars()) nome = nome.Replace(c, '_');
            var caminho = Path.Combine(pasta, nome);
            if (string.Equals(Path.GetFullPath(caminho), Path.GetFullPath(layoutDaOrigem), StringComparison.OrdinalIgnoreCase))
            {
                caminho = Path.Combine(pasta, Path.GetFileNameWithoutExtension(nome) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json");
            }
            return caminho;
        }
        /// <summary>
        /// Compares full paths ignoring case; null counts as empty, and a path that cannot be
        /// resolved makes the two count as different.
        /// </summary>
        private static bool MesmoArquivo(string a, string b)
        {
            try { return string.Equals(Path.GetFullPath(a ?? ""), Path.GetFullPath(b ?? ""), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Shows a stored yyyy-MM-dd HH:mm:ss time as dd/MM/yyyy HH:mm; any other text is shown
        /// unchanged and null as empty.
        /// </summary>
        private static string Data(string gravada)
        {
            DateTime d;
            return DateTime.TryParseExact(gravada ?? "", "yyyy-MM-dd HH:mm:ss", Inv, DateTimeStyles.None, out d)
                ? d.ToString("dd/MM/yyyy HH:mm", PtBr) : gravada ?? "";
        }
        /// <summary>
        /// Whole-map offer from Procurar. Materials maps each normalized origin code to the linked
        /// item group of the new map, Ancoragens holds the anchorage under the same keys, and
        /// Trocas lists code swaps for display.
        /// </summary>
        public class Oferta
        {
            public MapaEncontrado Novo { get; set; }
            public MapaEncontrado Origem { get; set; }
            public RegistroDeEncaixe RegistroDaOrigem { get; set; }
            public Dictionary<string, List<ItemDoMapa>> Materiais { get; set; }
            public Dictionary<string, double> Ancoragens { get; set; } = new Dictionary<string, double>();
            public List<string> Trocas { get; set; } = new List<string>();
            public string Descrever()
            {
                var r = Origem.Mapa.Resultado;
                // Total ML of the origin as stored, before any anchorage shift; missing values
                // count as 0.
                var ml = r.Materiais.Sum(m => m.MlCalculado ?? 0);
                return Novo.Numero + " ← igual ao mapa " + Origem.Numero
                    + (string.IsNullOrWhiteSpace(Origem.Talao) ? "" : " (talão " + Origem.Talao + ")")
                    + " · calculado em " + Data(r.CalculadoEm) + " · " + ml.ToString("0.0000", PtBr) + " ML"
                    + (Trocas.Count > 0 ? "\n      materiais trocados: " + string.Join("; ", Trocas) : "");
            }
        }
        /// <summary>
        /// Per-material match from ProcurarProntos, keyed by normalized origin code like Oferta.
        /// TotalMl sums the anchorage-adjusted ML of the taken materials, and Linhas holds one
        /// display line for each.
        /// </summary>
        public class EncaixePronto
        {
            public MapaEncontrado Origem { get; set; }
            public RegistroDeEncaixe RegistroDaOrigem { get; set; }
            public Dictionary<string, List<ItemDoMapa>> Materiais { get; set; } = new Dictionary<string, List<ItemDoMapa>>(StringComparer.Ordinal);
            public Dictionary<string, double> Ancoragens { get; set; } = new Dictionary<string, double>(StringComparer.Ordinal);
            public double TotalMl { get; set; }
            public bool MapaInteiro { get; set; }
            public List<string> Linhas { get; set; } = new List<string>();
            public string Descrever()
            {
                return (MapaInteiro ? "Mapa igual: " : "") + "mapa " + Origem.Numero
                    + (string.IsNullOrWhiteSpace(Origem.Talao) ? "" : " (talão " + Origem.Talao + ")")
                    + ", calculado em " + Data(Origem.Mapa.Resultado.CalculadoEm) + " - "
                    + (Materiais.Count == 1 ? "1 material" : Materiais.Count + " materiais") + ": " + string.Join("; ", Linhas);
            }
        }
        /// <summary>
        /// The invariant culture is used for stored values and signatures, and pt-BR for text shown
        /// to users.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    }
}
