using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using BrineZo.Domain;
using BrineZo.Domain.Geometria;

namespace BrineZo.Presentation
{
    /// <summary>
    /// Prévia ao vivo do encaixe: a chapa (ou a faixa, com o comprimento máximo), os contornos já
    /// colocados com o último em destaque, os contadores da peça em andamento e o histórico das
    /// rodadas. Recebe o <see cref="ProgressoNesting"/> pelo <see cref="CriarProgresso"/>, que
    /// pode ser chamado de qualquer thread: o desenho é refeito na thread da janela.
    /// </summary>
    public class PreviaDoEncaixe : UserControl
    {
        /// <summary>Rodadas guardadas no histórico; as mais antigas saem.</summary>
        private const int MaximoDeRodadasNoHistorico = 200;

        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

        private readonly Image _imagem;
        private readonly TextBlock _contadores;
        private readonly ListBox _historico;

        // Estado recebido das threads do motor (sob a trava).
        private readonly object _trava = new object();
        private readonly Dictionary<long, RodadaDaPrevia> _rodadas = new Dictionary<long, RodadaDaPrevia>();
        private readonly List<RodadaDaPrevia> _ordemDasRodadas = new List<RodadaDaPrevia>();
        private RodadaDaPrevia _atual;
        private bool _redesenhoPendente;
        private bool _concluida;

        /// <summary>
        /// Muda a cada <see cref="Limpar"/>: um progresso criado antes descarta o que ainda
        /// chegar da execução anterior.
        /// </summary>
        private int _geracao;

        public PreviaDoEncaixe()
        {
            _imagem = new Image { Stretch = Stretch.Uniform, Height = 220, Margin = new Thickness(0, 0, 0, 4) };
            _contadores = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
            _historico = new ListBox { MaxHeight = 120 };

            var painel = new StackPanel();
            painel.Children.Add(_imagem);
            painel.Children.Add(_contadores);
            painel.Children.Add(new TextBlock { Text = "Histórico", FontWeight = FontWeights.SemiBold });
            painel.Children.Add(_historico);
            Content = painel;
        }

        /// <summary>Apaga a prévia e o histórico, para uma execução nova.</summary>
        public void Limpar()
        {
            lock (_trava)
            {
                _geracao++;
                _rodadas.Clear();
                _ordemDasRodadas.Clear();
                _atual = null;
                _concluida = false;
            }
            _imagem.Source = null;
            _contadores.Text = "";
            _historico.Items.Clear();
        }

        /// <summary>
        /// O destino do progresso do motor. Pode ser chamado das threads do motor: o estado é
        /// guardado sob trava e o desenho vai para a thread da janela.
        /// </summary>
        public IProgress<ProgressoNesting> CriarProgresso()
        {
            int geracao;
            lock (_trava) geracao = _geracao;
            return new ProgressoDaPrevia(this, geracao);
        }

        /// <summary>
        /// Fim da execução: o que ainda chegar é descartado e a prévia fica como está, marcada
        /// como concluída.
        /// </summary>
        public void Concluir()
        {
            lock (_trava)
            {
                _geracao++;
                _concluida = true;
            }
            Redesenhar();
        }

        private void Receber(ProgressoNesting progresso, int geracao)
        {
            if (progresso == null) return;
            lock (_trava)
            {
                if (geracao != _geracao) return;

                if (!_rodadas.TryGetValue(progresso.Rodada, out RodadaDaPrevia rodada))
                {
                    rodada = new RodadaDaPrevia { Rodada = progresso.Rodada };
                    _rodadas[progresso.Rodada] = rodada;
                    _ordemDasRodadas.Add(rodada);
                    if (_ordemDasRodadas.Count > MaximoDeRodadasNoHistorico)
                    {
                        _rodadas.Remove(_ordemDasRodadas[0].Rodada);
                        _ordemDasRodadas.RemoveAt(0);
                    }
                }

                rodada.Ultimo = progresso;
                if (progresso.Chapa != null) rodada.Chapa = progresso.Chapa;
                if (progresso.Etapa == EtapaDoNesting.Colocada && progresso.ContornoFinal != null)
                    rodada.Colocadas.Add(progresso.ContornoFinal);
                else if (progresso.Etapa == EtapaDoNesting.NaoCoube)
                    rodada.NaoCouberam++;
                _atual = rodada;

                if (_redesenhoPendente) return;
                _redesenhoPendente = true;
            }
            // Um redesenho por vez: os relatos que chegam enquanto ele espera entram nele.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Redesenhar));
        }

        private void Redesenhar()
        {
            RodadaDaPrevia atual;
            List<AnelPoligonal> colocadas;
            List<string> historico;
            bool concluida;
            lock (_trava)
            {
                _redesenhoPendente = false;
                atual = _atual;
                colocadas = atual?.Colocadas.ToList();
                historico = _ordemDasRodadas.Select(DescreverNoHistorico).ToList();
                concluida = _concluida;
            }

            _historico.Items.Clear();
            foreach (string linha in historico) _historico.Items.Add(linha);
            if (_historico.Items.Count > 0) _historico.ScrollIntoView(_historico.Items[_historico.Items.Count - 1]);

            if (atual == null)
            {
                _imagem.Source = null;
                _contadores.Text = concluida ? "Concluído." : "";
                return;
            }

            _imagem.Source = Desenhar(atual.Chapa, colocadas, atual.Ultimo.EmFaixa);
            _contadores.Text = DescreverContadores(atual, colocadas.Count, concluida);
        }

        /// <summary>
        /// A chapa e os contornos colocados, o último em destaque. Na faixa, o comprimento fica
        /// na horizontal (início do material à esquerda), como na miniatura do encaixe.
        /// </summary>
        private static ImageSource Desenhar(RetanguloChapa chapa, List<AnelPoligonal> colocadas, bool emFaixa)
        {
            if (chapa == null || chapa.Largura <= 0 || chapa.Altura <= 0) return null;

            double largura = emFaixa ? chapa.Altura : chapa.Largura;
            double altura = emFaixa ? chapa.Largura : chapa.Altura;
            // Traço proporcional à chapa, para parecer do mesmo tamanho em qualquer escala.
            double espessura = Math.Max(largura, altura) / 500.0;

            var fundo = new SolidColorBrush(Color.FromRgb(0xF4, 0xF5, 0xF7));
            var borda = new Pen(Brushes.Gray, espessura * 1.5);
            var preenchimento = new SolidColorBrush(Color.FromRgb(0xB8, 0xD4, 0xF0));
            var lapis = new Pen(new SolidColorBrush(Color.FromRgb(0x33, 0x55, 0x77)), espessura);
            var destaque = new SolidColorBrush(Color.FromRgb(0xFF, 0xA5, 0x30));
            var lapisDestaque = new Pen(new SolidColorBrush(Color.FromRgb(0xC0, 0x50, 0x00)), espessura * 1.5);
            fundo.Freeze(); borda.Freeze(); preenchimento.Freeze(); lapis.Freeze(); destaque.Freeze(); lapisDestaque.Freeze();

            var grupo = new DrawingGroup();
            using (DrawingContext dc = grupo.Open())
            {
                dc.DrawRectangle(fundo, borda, new Rect(0, 0, largura, altura));
                for (int i = 0; i < colocadas.Count; i++)
                {
                    AnelPoligonal c = colocadas[i];
                    if (c.Pontos.Count < 3) continue;
                    var geometria = new StreamGeometry();
                    using (StreamGeometryContext g = geometria.Open())
                    {
                        g.BeginFigure(NaTela(c.Pontos[0], altura, emFaixa), true, true);
                        for (int k = 1; k < c.Pontos.Count; k++)
                            g.LineTo(NaTela(c.Pontos[k], altura, emFaixa), true, false);
                    }
                    geometria.Freeze();
                    bool ultima = i == colocadas.Count - 1;
                    dc.DrawGeometry(ultima ? destaque : preenchimento, ultima ? lapisDestaque : lapis, geometria);
                }
            }
            grupo.Freeze();
            var imagem = new DrawingImage(grupo);
            imagem.Freeze();
            return imagem;
        }

        /// <summary>
        /// O Y da chapa cresce para cima e o da tela para baixo; na faixa, X e Y trocam de lugar.
        /// </summary>
        private static Point NaTela(Ponto2D p, double alturaDaTela, bool emFaixa) =>
            emFaixa ? new Point(p.Y, alturaDaTela - p.X) : new Point(p.X, alturaDaTela - p.Y);

        private static string DescreverContadores(RodadaDaPrevia rodada, int colocadas, bool concluida)
        {
            ProgressoNesting p = rodada.Ultimo;
            var partes = new List<string>();
            if (!string.IsNullOrEmpty(p.Rotulo)) partes.Add(p.Rotulo);
            if (rodada.Chapa != null)
            {
                partes.Add(p.EmFaixa
                    ? "comprimento máximo " + rodada.Chapa.Altura.ToString("0", PtBr) + " mm (largura " + rodada.Chapa.Largura.ToString("0", PtBr) + " mm)"
                    : "chapa " + p.NumeroDaChapa + ": " + rodada.Chapa.Largura.ToString("0", PtBr) + " × " + rodada.Chapa.Altura.ToString("0", PtBr) + " mm");
            }
            if (p.Total > 0)
            {
                partes.Add("peça " + p.PecaAtual + " de " + p.Total
                           + (string.IsNullOrEmpty(p.NomeDaPecaAtual) ? "" : ": " + p.NomeDaPecaAtual));
            }
            partes.Add(colocadas + " colocada(s)");
            if (rodada.NaoCouberam > 0) partes.Add(rodada.NaoCouberam + " não couberam");
            if (concluida) partes.Add("concluído");
            return string.Join(" · ", partes);
        }

        private static string DescreverNoHistorico(RodadaDaPrevia rodada)
        {
            ProgressoNesting p = rodada.Ultimo;
            string rotulo = !string.IsNullOrEmpty(p.RotuloCurto) ? p.RotuloCurto
                : !string.IsNullOrEmpty(p.Rotulo) ? p.Rotulo
                : "rodada " + rodada.Rodada;
            string texto = rotulo + (p.EmFaixa ? "" : " · chapa " + p.NumeroDaChapa) + ": " + rodada.Colocadas.Count;
            if (p.PecasDaRodada > 0) texto += " de " + p.PecasDaRodada;
            texto += " colocada(s)";
            if (rodada.NaoCouberam > 0) texto += ", " + rodada.NaoCouberam + " não couberam";
            return texto;
        }

        /// <summary>O que a prévia guarda de uma rodada do otimizador.</summary>
        private class RodadaDaPrevia
        {
            public long Rodada;
            public RetanguloChapa Chapa;
            public ProgressoNesting Ultimo;
            public readonly List<AnelPoligonal> Colocadas = new List<AnelPoligonal>();
            public int NaoCouberam;
        }

        /// <summary>O progresso entregue ao motor, preso à execução em que foi criado.</summary>
        private sealed class ProgressoDaPrevia : IProgress<ProgressoNesting>
        {
            private readonly PreviaDoEncaixe _previa;
            private readonly int _geracao;

            public ProgressoDaPrevia(PreviaDoEncaixe previa, int geracao)
            {
                _previa = previa;
                _geracao = geracao;
            }

            public void Report(ProgressoNesting valor) => _previa.Receber(valor, _geracao);
        }
    }
}
