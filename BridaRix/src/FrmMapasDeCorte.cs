/*
 * Runs the cutting-map list actions of this window. Checking a map reads it through _mapas, offers
 * to reopen it when it was already marked as cut, and then opens the consumption check window. The
 * production dashboard is rebuilt on a background thread and published only when its signature
 * changes, when 30 minutes have passed, or when the user asked for it. The publication fields are
 * guarded by _travaPublicacao. Changing the start map writes the shared configuration, updates the
 * button and then rebuilds the dashboard. The other handlers register leftovers and warehouse
 * offcuts, discard the nesting of pending maps, and route a piece loss to a map for replacement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BridaRix.Application;
using BridaRix.Application.Interfaces;

namespace BridaRix
{
    public partial class FrmMapasDeCorte : Window
    {
        /// <summary>
        /// A blank path does nothing. Carregar is called before the read, so the list step runs
        /// even when the map then fails to open.
        /// </summary>
        private void ConferirArquivo(string arquivo)
        {
            if (string.IsNullOrWhiteSpace(arquivo)) return;
            Carregar(arquivo, null);
            MapaEncontrado mapa;
            // A read that throws shows the error and stops. The second result of LerMapa is
            // discarded.
            try { mapa = _mapas.LerMapa(arquivo, out _); }
            catch (Exception ex) { Mensagem.Erro(this, "Não foi possível abrir o mapa para conferir.", ex); return; }
            // A null result and a result without Mapa both count as unreadable. The warning shows
            // mapa.Erro when there is one, otherwise the path.
            if (mapa?.Mapa == null)
            {
                Mensagem.Show(this, "Não foi possível abrir o mapa para conferir: " + (mapa?.Erro ?? arquivo), "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ConferirMapa(mapa);
        }

        /// <summary>
        /// Grouped maps leave here for the grouped nesting window. Every other map needs its
        /// drawing project, and a map already marked as cut must be reopened before the check
        /// window can open.
        /// </summary>
        private void ConferirMapa(MapaEncontrado mapa)
        {
            if (mapa?.Mapa == null) return;
            if (Domain.Consumo.MapaAgrupado.Eh(mapa.Mapa)) { AbrirEncaixeAgrupado(mapa); return; }
            var projeto = ProjetoParaDesenho(mapa);
            if (projeto == null) return;   // sem o desenho não abre a conferência
            if (mapa.Cortado)
            {
                // Answering anything but Yes leaves the cut map untouched and opens nothing.
                if (Mensagem.Show(this, "O mapa " + mapa.Numero + " já foi marcado como cortado (em " + mapa.Mapa.CortadoEm + " por " + mapa.Mapa.CortadoPor + ").\n\n" +
                        "Para conferir de novo, recalcular ou gerar arquivos, ele precisa voltar para Pendentes (os arquivos de corte voltam junto). Reabrir agora?",
                        "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                try
                {
                    // Reabrir reports the file to use afterwards, and the map is reread from
                    // resultado.Arquivo rather than the old path. This way the check window opens
                    // on the file Reabrir returned.
                    var resultado = _mapas.Reabrir(projeto.Pasta, mapa.Arquivo);
                    if (resultado.Avisos.Count > 0)
                        Mensagem.Show(this, "Mapa reaberto, com avisos:\n\n" + string.Join("\n", resultado.Avisos), "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                    mapa = _mapas.LerMapa(resultado.Arquivo, out _);
                }
                catch (Exception ex)
                {
                    // A failed reopen stops here, so the check window never opens on a map still
                    // marked as cut.
                    Mensagem.Erro(this, "Não foi possível reabrir o mapa.", ex);
                    return;
                }
            }
            // The check window gets the same shared services this window holds.
            var janela = new FrmConferenciaDeConsumo(_mapas, _pecasDoDesenho, _diretorio, projeto, mapa.Arquivo, _materiais, _encaixeNoCorel, _saidas);
            // The close callback captures mapa, so after a reopen the list reloads around the
            // reopened file, not the original one.
            NavegadorDeJanelas.Abrir(janela, this, () => Carregar(mapa.Arquivo, null));
        }

        /// <summary>
        /// Only MapaEncontrado items with a loaded Mapa are returned. Each access builds a new list
        /// from the current selection.
        /// </summary>
        private List<MapaEncontrado> Selecionados =>
            lstMapas.SelectedItems.OfType<MapaEncontrado>().Where(m => m.Mapa != null).ToList();

        // A pasta da produção: a dos serviços de saída ou, na falta deles, a do diretório de trabalho.
        private PastasDaProducao Producao() =>
            _saidas?.Producao ?? PastasDaProducao.Do(_diretorio);

        // Tolerância da conta de consumo na configuração do diretório (%).
        private double ToleranciaDaConfiguracao()
        {
            // Both a null configuration and any exception fall back to 3.
            try
            {
                var cfg = _diretorio?.ObterConfiguracaoCompartilhada(out _);
                if (cfg != null) return cfg.ToleranciaDeConsumoPercentual;
            }
            catch { }
            return 3;
        }

        /// <summary>
        /// Returns the last folder name of the working root. Trailing separators are trimmed first,
        /// so "X:\Raiz\Pasta\" yields "Pasta" rather than an empty name. A blank root or any
        /// exception yields null.
        /// </summary>
        private string NomeDaEmpresa()
        {
            try
            {
                var raiz = _diretorio?.ObterCaminho();
                return string.IsNullOrWhiteSpace(raiz) ? null : System.IO.Path.GetFileName(raiz.TrimEnd('\\', '/'));
            }
            catch { return null; }
        }

        // O painel da produção: recalcula (em segundo plano), grava na pasta da produção e publica no site.
        // "abrir" mostra erro na janela e abre o HTML no navegador.
        private async void AtualizarPainel(IList<MapaEncontrado> listaDaProducao, bool abrir)
        {
            // Without a production folder nothing is built. Only a user-requested run (abrir)
            // shows the warning; background runs stay silent.
            var producao = Producao();
            if (producao == null)
            {
                if (abrir) Mensagem.Show(this, "O diretório de trabalho não está acessível - não dá para gerar o painel.", "Painel da produção", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Tolerance, company name and start map are read on the UI thread before Task.Run, and
            // the task only uses these copies.
            var tolerancia = ToleranciaDaConfiguracao();
            var empresa = NomeDaEmpresa();
            // Mapa inicial da configuração; sem lista da janela, os mapas da produção são relidos.
            var mapaInicial = MapaInicialDaConfiguracao();
            // caminho, site and erro are written inside the task and read after the await, which
            // resumes on the UI thread.
            string caminho = null, site = null;
            Exception erro = null;
            // The wait cursor is only set for requested runs, and the finally block always
            // restores it.
            if (abrir) System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // Releitura dos mapas e gravação: fora da thread da interface.
                    PainelDaProducaoService.DadosDoPainel dados;
                    try
                    {
                        // A list passed in by the caller is used as is. With null, the production
                        // maps are listed again on this background thread.
                        var lista = listaDaProducao ?? _mapas.ListarMapasDaProducao();
                        dados = PainelDaProducaoService.MontarDados(
                            lista, empresa, tolerancia, DateTime.Now, mapaInicial);
                        caminho = PainelDaProducaoService.Gravar(dados, producao);
                    }
                    catch (Exception ex) { erro = ex; return; }
                    // Publicação do site: só quando pedida, quando o estado mudou ou a cada 30 min.
                    bool publicar;
                    // Callers cannot await this async void method, so two runs can overlap. The
                    // lock keeps the read of the last published signature and time consistent.
                    // With abrir false, an unchanged signature and 10 minutes since the last
                    // publication, nothing is sent; after 31 minutes it is.
                    lock (_travaPublicacao)
                        publicar = abrir || dados.Assinatura != _ultimaAssinaturaPublicada || DateTime.Now - _ultimaPublicacao > TimeSpan.FromMinutes(30);
                    if (!publicar) return;   // estado igual ao que já está no site
                    // The async publish is blocked on here, which stalls a thread-pool thread, not
                    // the UI thread.
                    var pub = QuanoLia.ClienteServidorDeLicencas.PublicarPainelAsync(dados.Json).GetAwaiter().GetResult();
                    // The signature and time are only recorded on success. After a failure the old
                    // signature still differs, so the next run retries even with the same data.
                    if (pub.Sucesso)
                    {
                        lock (_travaPublicacao) { _ultimaAssinaturaPublicada = dados.Assinatura; _ultimaPublicacao = DateTime.Now; }
                        site = "publicado no site";
                    }
                    else site = pub.Mensagem ?? "não publicado no site";
                });
            }
            finally { if (abrir) System.Windows.Input.Mouse.OverrideCursor = null; }
            // Failures are only reported when abrir is true; background runs drop the error.
            if (erro != null) { if (abrir) Mensagem.Erro(this, "Não foi possível gerar o painel da produção.", erro, "Confira se a pasta da Produção está acessível (OneDrive sincronizado) e tente de novo."); return; }
            // Background runs end here, so the browser and the footer only change for requested
            // runs.
            if (!abrir) return;
            try
            {
                // The saved HTML is opened with the shell's default handler for the file.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(caminho) { UseShellExecute = true });
                // abrir forces publication, so site is always set by now. A publish failure
                // message also gets the note that the local page was written.
                txtRodape.Text = "Painel da produção atualizado" + (site != null ? " · " + site : "") + "."
                    + (site != null && site != "publicado no site" ? " (a página local foi gravada normalmente)" : "");
            }
            catch (Exception ex) { Mensagem.Erro(this, "O painel foi gravado, mas não abriu no navegador:\n" + caminho, ex); }
        }

        // Mapa que o painel trata como primeiro da produção ("Mapa inicial" da configuração).
        // null = todos os mapas contam.
        private int? MapaInicialDaConfiguracao()
        {
            // A missing, zero or negative start map, or any exception reading the configuration,
            // gives null, meaning every map counts.
            try
            {
                var cfg = _diretorio?.ObterConfiguracaoCompartilhada(out _);
                var inicio = cfg?.Producao?.MapaInicial;
                return inicio.HasValue && inicio.Value > 0 ? inicio : null;
            }
            catch { return null; }
        }

        /// <summary>Mostra no botão o mapa inicial configurado.</summary>
        private void MostrarMapaInicial()
        {
            var inicio = MapaInicialDaConfiguracao();
            // The control is checked for null before its text is set.
            if (txtMapaInicial != null)
                txtMapaInicial.Text = inicio.HasValue ? string.Format("A partir do mapa {0}", inicio) : "Começar do mapa…";
        }

        /// <summary>
        /// Nothing is written when the dialog is cancelled or returns the current value. After a
        /// successful save the button text is refreshed and the dashboard is rebuilt and opened.
        /// With no project loaded it reuses the list shown in this window; otherwise it passes null
        /// so the production maps are reread.
        /// </summary>
        private void btnMapaInicial_Click(object sender, RoutedEventArgs e)
        {
            if (_diretorio == null)
            {
                Mensagem.Show(this, "O diretório de trabalho não está configurado.", "Começar do mapa", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var atual = MapaInicialDaConfiguracao();
            if (!PedirMapaInicial(atual, out var escolhido)) return;
            if (escolhido == atual) return;
            try
            {
                // The timestamp read with the configuration goes back to
                // SalvarConfiguracaoCompartilhada together with the changed object.
                var cfg = _diretorio.ObterConfiguracaoCompartilhada(out var atualizadoEm);
                // A configuration without a production section gets a new one before the start map
                // is set.
                var producao = cfg.Producao ?? (cfg.Producao = new Domain.Projetos.ConfiguracaoDaProducao());
                producao.MapaInicial = escolhido;
                _diretorio.SalvarConfiguracaoCompartilhada(cfg, atualizadoEm, true);
            }
            catch (Exception ex) { Mensagem.Erro(this, "Não foi possível gravar a configuração.", ex); return; }
            MostrarMapaInicial();
            // O painel depende dessa configuração: recalcular e publicar agora.
            AtualizarPainel(_projeto == null ? lstMapas.ItemsSource as IList<MapaEncontrado> : null, true);
        }

        private bool PedirMapaInicial(int? atual, out int? escolhido)
        {
            escolhido = atual;
            var janela = new Window
            {
                Title = "Começar do mapa",
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false
            };
            var painel = new StackPanel { Margin = new Thickness(16), Width = 380 };
            painel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
                Text = "O painel da produção (aqui e no site) e o terminal de corte vão considerar só os mapas "
                     + "a partir deste número. Os anteriores saem das contas, mas nada é apagado: continuam nas "
                     + "pastas e nesta lista, e dá para voltar a contar todos quando quiser."
            });
            painel.Children.Add(new TextBlock { Text = "Primeiro mapa (ex.: 810):", Margin = new Thickness(0, 0, 0, 4) });
            // InvariantCulture shows the current number without group separators, so 810 appears
            // as "810".
            var caixa = new TextBox { Text = atual.HasValue ? atual.Value.ToString(CultureInfo.InvariantCulture) : "", FontSize = 16, Padding = new Thickness(4) };
            painel.Children.Add(caixa);
            var aviso = new TextBlock { Foreground = Brushes.Firebrick, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
            painel.Children.Add(aviso);
            var botoes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            var btnTodos = new Button { Content = "Contar todos", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0), IsEnabled = atual.HasValue };
            var btnOk = new Button { Content = "Aplicar", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var btnCancelar = new Button { Content = "Cancelar", Padding = new Thickness(10, 4, 10, 4), IsCancel = true };
            botoes.Children.Add(btnTodos);
            botoes.Children.Add(btnOk);
            botoes.Children.Add(btnCancelar);
            painel.Children.Add(botoes);
            janela.Content = painel;
            // The click handlers capture resultado, and it is copied to escolhido only when the
            // dialog returns true.
            int? resultado = atual;
            btnTodos.Click += (s, ea) => { resultado = null; janela.DialogResult = true; };
            btnOk.Click += (s, ea) =>
            {
                var texto = (caixa.Text ?? "").Trim();
                if (texto.Length == 0) { resultado = null; janela.DialogResult = true; return; }
                // NumeroDoMapa turns the text into a number. Text that gives no number, or a
                // number of 0 or less, shows the warning and keeps focus in the box.
                var numero = Domain.Projetos.ConfiguracaoDaProducao.NumeroDoMapa(texto);
                if (!numero.HasValue || numero.Value <= 0)
                {
                    aviso.Text = "Digite o número do mapa (ex.: 810).";
                    caixa.Focus();
                    return;
                }
                resultado = numero;
                janela.DialogResult = true;
            };
            // On load the box gets focus with its text selected, so typing replaces the current
            // value.
            janela.Loaded += (s, ea) => { caixa.Focus(); caixa.SelectAll(); };
            if (janela.ShowDialog() != true) return false;
            escolhido = resultado;
            return true;
        }

        // Cadastro de sobras do corte, a partir do primeiro mapa marcado que não seja agrupado.
        private void btnLancarSobras_Click(object sender, RoutedEventArgs e)
        {
            // The first selected map that is not grouped is passed in, or null when there is none.
            // FrmLancarSobra returns how many pieces were registered, and the footer is only
            // updated when that is above 0.
            var producao = Producao();
            if (producao == null) { Mensagem.Show(this, "O diretório de trabalho não está acessível.", "Cadastrar sobras do corte", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var mapa = Selecionados
                .FirstOrDefault(m => m.Mapa != null && !Domain.Consumo.MapaAgrupado.Eh(m.Mapa))?.Mapa;
            var cadastradas = FrmLancarSobra.Abrir(this, producao, mapa, null, false, "add-in");
            if (cadastradas > 0) txtRodape.Text = $"{cadastradas} peça(s) cadastrada(s) no estoque de sobras.";
        }

        private void btnRetalhosAlmoxarifado_Click(object sender, RoutedEventArgs e)
        {
            var producao = Producao();
            if (producao == null) { Mensagem.Show(this, "O diretório de trabalho não está acessível.", "Retalhos do almoxarifado", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            try
            {
                var servico = new EstoqueDeRetalhosService(producao);
                var atuais = servico.Ler().Placas;
                // The pt-BR culture with the "0" format writes the roll width as a whole number:
                // LarguraMm 1600 gives "  (rolo 1600 mm)".
                var culturaBr = new CultureInfo("pt-BR");
                var opcoes = new List<FrmPlacasDeRetalho.OpcaoDeMaterial>();
                var materiais = Materiais()?.Obter(out _)?.Materiais ?? new List<Domain.Consumo.MaterialDeCorte>();
                // Materials without a code are skipped, and the rest are sorted by code, ignoring
                // case.
                foreach (var m in materiais.Where(m => !string.IsNullOrWhiteSpace(m.Codigo)).OrderBy(m => m.Codigo, StringComparer.OrdinalIgnoreCase))
                {
                    var sufixo = m.LarguraMm > 0 ? "  (rolo " + m.LarguraMm.ToString("0", culturaBr) + " mm)" : "";
                    opcoes.Add(new FrmPlacasDeRetalho.OpcaoDeMaterial { Codigo = m.Codigo.Trim(), LarguraMm = m.LarguraMm, Texto = (m.Codigo.Trim() + "  " + m.Descricao).Trim() + sufixo });
                }
                // Codes found on existing plates but missing from the materials are appended, so
                // those plates still have a matching option.
                foreach (var codigo in atuais.Select(p => p.Codigo?.Trim()).Where(c => !string.IsNullOrEmpty(c)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!opcoes.Any(o => string.Equals(o.Codigo, codigo, StringComparison.OrdinalIgnoreCase)))
                        opcoes.Add(new FrmPlacasDeRetalho.OpcaoDeMaterial { Codigo = codigo, Texto = codigo + "  (fora do cadastro de materiais)" });
                }
                // With no materials and no existing plates there is nothing to choose from, so the
                // editor is not opened.
                if (opcoes.Count == 0)
                {
                    Mensagem.Show(this, "O cadastro de materiais está vazio - cadastre (ou importe do PCP) os materiais antes dos retalhos.", "Retalhos do almoxarifado", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var placas = FrmPlacasDeRetalho.EditarAlmoxarifado(this, opcoes, atuais);
                // A null result means the editor was cancelled. Otherwise the returned plates
                // replace the whole stored list, and the footer sums their quantities.
                if (placas == null) return;
                servico.Substituir(placas);
                txtRodape.Text = $"Retalhos do almoxarifado: {placas.Sum(p => p.Quantidade)} placa(s) cadastrada(s).";
            }
            catch (Exception ex) { Mensagem.Erro(this, "Não foi possível abrir/gravar o cadastro de retalhos do almoxarifado.", ex); }
        }

        // Descarta o ENCAIXE dos mapas pendentes marcados, sem apagar nada do projeto: tira os arquivos
        // de corte da fila da máquina, devolve ao estoque de sobras as peças reservadas e as perdas da
        // carona a pendentes; o mapa volta ao estado sem encaixe.
        private void mnuDescartarEncaixe_Click(object sender, RoutedEventArgs e)
        {
            // Only maps that have a nesting result and are neither cut nor Legado are kept.
            var alvos = Selecionados.Where(m => m.Mapa?.Resultado != null && !m.Cortado && !m.Legado).ToList();
            if (alvos.Count == 0)
            {
                Mensagem.Show(this, "Selecione mapas PENDENTES com encaixe calculado.", "Descartar encaixe", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The confirmation names at most the first 8 map numbers and adds "..." when there are
            // more.
            if (Mensagem.Show(this,
                    $"Descartar o encaixe de {alvos.Count} mapa(s) ({string.Join(", ", alvos.Take(8).Select(m => m.Numero))}{(alvos.Count > 8 ? "..." : "")})?\n\n" +
                    "• Os arquivos de corte sem baixa saem da fila da máquina (vão para Cortes\\Descartados).\n" +
                    "• As peças reservadas do estoque de sobras voltam ao estoque; as perdas da carona voltam a pendentes.\n" +
                    "• Retalhos do almoxarifado não mudam.\n" +
                    "• O mapa fica sem encaixe - o encaixe continua no histórico.\n\n" +
                    "Mapa com arquivo que já teve baixa não é descartado (desfaça a baixa no terminal antes).",
                    "Descartar encaixe", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            // Each map is discarded on its own, so a failure is recorded with the first line of
            // its message and the loop goes on.
            var servico = new Application.FilaDeCorteService(_diretorio);
            var linhas = new List<string>();
            int ok = 0;
            foreach (var m in alvos)
            {
                try
                {
                    var r = servico.DescartarEncaixe(m.Arquivo, Environment.UserName);
                    ok++;
                    linhas.Add($"{m.Numero}: {r.ArquivosMovidos} arquivo(s) fora da fila"
                        + (r.PecasDevolvidasAoEstoque > 0 ? $", {r.PecasDevolvidasAoEstoque} peça(s) de volta ao estoque" : "")
                        + (r.PerdasDeVoltaAPendentes > 0 ? $", {r.PerdasDeVoltaAPendentes} perda(s) de volta a pendentes" : "")
                        + (r.Avisos.Count > 0 ? " - " + string.Join(" ", r.Avisos.Take(3)) : ""));
                }
                catch (Exception ex) { linhas.Add($"{m.Numero}: NÃO descartado - {ex.Message.Split('\n')[0]}"); }
            }
            // The list is reloaded around the first target's file.
            Carregar(alvos[0].Arquivo, null);
            // The warning icon is used whenever at least one map was not discarded.
            Mensagem.Show(this, $"{ok} de {alvos.Count} encaixe(s) descartado(s).\n\n" + string.Join("\n", linhas),
                "Descartar encaixe", MessageBoxButton.OK, ok == alvos.Count ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private void btnPerdas_Click(object sender, RoutedEventArgs e)
        {
            var producao = Producao();
            if (producao == null) { Mensagem.Show(this, "O diretório de trabalho não está acessível.", "Perdas e reposição", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Lista as perdas de peças; de uma perda, gera a reposição pela conferência do mapa.
            FrmPerdasDePecas.Abrir(this, producao, GerarReposicaoDaPerda);
        }

        /// <summary>De uma perda na janela: acha o mapa certo (pendente, de mesmo modelo e faca; na falta
        /// dele, o que gerou a perda) e abre a conferência nele. Lá o "Mapa de reposição" já vem preenchido
        /// com as perdas pendentes do modelo.</summary>
        private void GerarReposicaoDaPerda(Application.PerdaDePeca perda)
        {
            // Igual compares trimmed text, ignoring case, and treats null as empty.
            if (perda == null) return;
            static bool Igual(string a, string b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase);
            // Only maps currently in the list are searched.
            var todos = (lstMapas.ItemsSource as IEnumerable<MapaEncontrado> ?? Enumerable.Empty<MapaEncontrado>())
                .Where(m => m.Mapa != null).ToList();
            // The first choice is a pending map that is neither grouped nor a replacement map, has
            // the same model, and has a cut item with the loss's faca and code. Among these, the
            // one with the greatest Mapa text wins. The fallback is the map that
            // PerdasDePecasService.DoMapa matches with the loss, which may be cut.
            var candidato = todos
                .Where(m => !m.Cortado && !Domain.Consumo.MapaAgrupado.Eh(m.Mapa) &&
                            !Domain.Consumo.MapaDeReposicao.Eh(m.Mapa) && Igual(m.Mapa.Modelo, perda.Modelo) &&
                            m.Mapa.ItensDeCorte().Any(i => Igual(i.Faca, perda.Faca) && Igual(i.Codigo, perda.Codigo)))
                .OrderByDescending(m => m.Mapa.Mapa, StringComparer.OrdinalIgnoreCase).FirstOrDefault()
                ?? todos.FirstOrDefault(m => Application.PerdasDePecasService.DoMapa(perda, m.Mapa));
            if (candidato == null)
            {
                Mensagem.Show(this, "Nenhum mapa do modelo " + perda.Modelo + " com a faca " + perda.Faca + " está na lista " +
                    "(nem o mapa " + perda.Mapa + ", da perda).\n\nMostre os mapas pendentes do modelo (ou os cortados) e tente de novo.",
                    "Gerar reposição", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A cut candidate is announced as needing a reopen. ConferirMapa then asks for that
            // reopen before the check window opens.
            Mensagem.Show(this, "Abrindo a conferência do mapa " + candidato.Numero + (candidato.Cortado ? " (cortado - ele precisa ser reaberto)" : "") + ".\n\n" +
                "Lá, use \"Mapa de reposição\": as perdas pendentes de todos os mapas deste modelo vêm preenchidas, num mapa de reposição só.",
                "Gerar reposição", MessageBoxButton.OK, MessageBoxImage.Information);
            ConferirMapa(candidato);
        }

    }
}
