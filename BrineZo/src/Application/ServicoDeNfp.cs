/*
 * Computes no-fit regions between two parts, and the translations at which a part fits inside a
 * sheet or a hole, using Clipper2 Minkowski sums, unions, intersections and differences. Each of
 * the three public calculations shifts its rings so their bounding-box minimum corner sits at the
 * origin. It then looks the shifted rings up in a concurrent dictionary by a rounded point
 * signature and verifies any hit point by point; on a miss it computes and stores the normalised
 * result, and it finally shifts the result back into the caller's coordinates. Subtrair and
 * SubtrairVarios remove occupied regions from such results. CalcularNfpPorAnguloRelativo reuses
 * CalcularNfp by rotating only the moving part by the angle difference. Timings and cache hit
 * counts go to Diagnostico.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using BrineZo.Domain;
using BrineZo.Domain.Geometria;

namespace BrineZo.Application
{
    /// <summary>
    /// Every cache and the diagnostics are instance fields, so results are reused only by calls on
    /// the same ServicoDeNfp instance.
    /// </summary>
    public class ServicoDeNfp : IServicoDeNfp
    {
        /// <summary>
        /// Returns the translations at which the moving ring, as given, would overlap the
        /// stationary ring, grown by espacamentoMm; a translation outside this region keeps the two
        /// parts apart.
        /// </summary>
        public BrineZo.Domain.RegiaoNfp CalcularNfp(
            BrineZo.Domain.Geometria.AnelPoligonal estacionaria,
            BrineZo.Domain.Geometria.AnelPoligonal movel,
            double espacamentoMm = 0.0)
        {
            double origemEstX;
            double origemEstY;
            List<BrineZo.Domain.Geometria.Ponto2D> pontosEstacionariaNormalizados = NormalizarPorOrigem(estacionaria, out origemEstX, out origemEstY);

            double origemMovX;
            double origemMovY;
            List<BrineZo.Domain.Geometria.Ponto2D> pontosMovelNormalizados = NormalizarPorOrigem(movel, out origemMovX, out origemMovY);

            // The key holds rounded signatures of both normalised rings and the exact spacing, so
            // the same two outlines anywhere on the page share one entry; signatures can collide,
            // which is why a hit is checked point by point.
            CacheChave chave = new CacheChave(
                CalcularAssinatura(pontosEstacionariaNormalizados),
                CalcularAssinatura(pontosMovelNormalizados),
                espacamentoMm);

            BrineZo.Domain.RegiaoNfp regiaoNormalizada;
            CacheEntrada entradaCacheada;
            // A key match whose stored points differ counts as a miss, and the new result then
            // overwrites that entry.
            if (_cacheNfp.TryGetValue(chave, out entradaCacheada) && ConferirCacheBate(entradaCacheada, pontosEstacionariaNormalizados, pontosMovelNormalizados))
            {
                Diagnostico.RegistrarCacheNfp(acertou: true);
                regiaoNormalizada = entradaCacheada.Resultado;
            }
            else
            {
                Diagnostico.RegistrarCacheNfp(acertou: false);

                BrineZo.Domain.Geometria.AnelPoligonal estacionariaNormalizada = new BrineZo.Domain.Geometria.AnelPoligonal(pontosEstacionariaNormalizados);
                BrineZo.Domain.Geometria.AnelPoligonal movelNormalizada = new BrineZo.Domain.Geometria.AnelPoligonal(pontosMovelNormalizados);

                Stopwatch cronometro = Stopwatch.StartNew();
                // The computation runs on the normalised rings, so the cached region lies in the
                // normalised frame and does not depend on where the parts are.
                regiaoNormalizada = CalcularNfpSemCache(estacionariaNormalizada, movelNormalizada, espacamentoMm, out MedicaoInternaDoNfp medicao);
                cronometro.Stop();

                // Both diagnostic calls receive the same total time; the second call adds the
                // stage times, the input vertex counts and the result's vertex count summed over
                // all its rings.
                Diagnostico.RegistrarNfpPecaPeca(cronometro.ElapsedTicks);

                int vertices = 0;
                foreach (BrineZo.Domain.Geometria.AnelPoligonal anel in regiaoNormalizada.Aneis)
                    vertices += anel.Pontos.Count;

                Diagnostico.RegistrarGeometriaNfp(
                    cronometro.ElapsedTicks,
                    medicao.TicksInflar,
                    medicao.TicksMinkowski,
                    medicao.TicksUnion,
                    pontosEstacionariaNormalizados.Count,
                    pontosMovelNormalizados.Count,
                    medicao.PontosMovelComEspacamento,
                    medicao.FragmentosMinkowski,
                    vertices);

                // The stored point lists are the ones NormalizarPorOrigem built for this call, so
                // no other code holds or changes them.
                _cacheNfp[chave] = new CacheEntrada(pontosEstacionariaNormalizados, pontosMovelNormalizados, regiaoNormalizada);
            }

            // Shifting the stationary ring by its minimum corner oE and the moving ring by oM
            // shifts their Minkowski difference by oM - oE, so oE - oM is added back. Example: oE
            // = (100, 50) and oM = (10, 0) give a shift of (90, 50).
            double deslocX = origemEstX - origemMovX;
            double deslocY = origemEstY - origemMovY;
            return TransladarRegiao(regiaoNormalizada, deslocX, deslocY);
        }

        #region Sequência interna de cálculo do polígono de não-encaixe entre duas peças.

        /// <summary>
        /// Orients both rings and sums the stationary ring with the reflected moving ring. It then
        /// fills the interior with two shifted copies, unions everything and grows the union by the
        /// spacing; medicao receives each stage's ticks and counts.
        /// </summary>
        private BrineZo.Domain.RegiaoNfp CalcularNfpSemCache(
            BrineZo.Domain.Geometria.AnelPoligonal estacionaria,
            BrineZo.Domain.Geometria.AnelPoligonal movel,
            double espacamentoMm,
            out MedicaoInternaDoNfp medicao)
        {
            medicao = new MedicaoInternaDoNfp();
            Stopwatch cronometroInterno = Stopwatch.StartNew();

            // Both rings get positive signed area, so the paths passed to Clipper share one
            // winding and the NonZero union below adds their areas instead of cancelling them.
            BrineZo.Domain.Geometria.AnelPoligonal estacionariaAuditada = NormalizarSentido(estacionaria);
            BrineZo.Domain.Geometria.AnelPoligonal movelAuditada = NormalizarSentido(movel);

            medicao.PontosMovelComEspacamento = movelAuditada.Pontos.Count;

            Clipper2Lib.Path64 caminhoEstacionaria = ClipperConversao.ParaPath64(estacionariaAuditada, refletir: false);
            // The moving ring is converted with refletir true, unlike the stationary one, so the
            // sum sweeps the moving part's reflection.
            Clipper2Lib.Path64 caminhoMovelAuditado = ClipperConversao.ParaPath64(movelAuditada, refletir: true);

            cronometroInterno.Restart();
            Clipper2Lib.Paths64 fragmentos = Clipper2Lib.Clipper.MinkowskiSum(caminhoMovelAuditado, caminhoEstacionaria, isClosed: true);
            medicao.TicksMinkowski = cronometroInterno.ElapsedTicks;
            medicao.FragmentosMinkowski = fragmentos.Count;
            // The sum sweeps only the outlines, which leaves the inside of the larger part as an
            // inner ring. A copy of each part moved by a vertex of the other fills it, so an inner
            // ring that stays is a real pocket where the moving part fits.
            if (estacionariaAuditada.Pontos.Count > 0 && movelAuditada.Pontos.Count > 0)
            {
                // The moving part's first vertex b0 belongs to it, so the stationary ring shifted
                // by -b0 lies wholly inside the true sum, and this copy fills only area that
                // belongs there. The next copy uses the stationary ring's first vertex in the same
                // way.
                fragmentos.Add(ClipperConversao.Transladar(caminhoEstacionaria, -movelAuditada.Pontos[0].X, -movelAuditada.Pontos[0].Y));
                fragmentos.Add(ClipperConversao.Transladar(caminhoMovelAuditado, estacionariaAuditada.Pontos[0].X, estacionariaAuditada.Pontos[0].Y));
            }

            cronometroInterno.Restart();
            // NonZero merges the swept outline and both copies into one region; overlapping pieces
            // of the same winding add up rather than leaving gaps.
            Clipper2Lib.Paths64 nfpBruto = Clipper2Lib.Clipper.Union(fragmentos, Clipper2Lib.FillRule.NonZero);
            medicao.TicksUnion = cronometroInterno.ElapsedTicks;

            cronometroInterno.Restart();
            // Spacing is applied once, to the merged region, so the clearance is measured from the
            // final no-fit outline rather than from each fragment.
            Clipper2Lib.Paths64 nfpComEspacamento = ClipperConversao.InflarRegiao(nfpBruto, espacamentoMm);
            medicao.TicksInflar = cronometroInterno.ElapsedTicks;

            return ClipperConversao.ParaRegiaoNfp(nfpComEspacamento);
        }

        #endregion

        /// <summary>
        /// Reverses a ring whose signed area is negative; otherwise it returns the same instance,
        /// including when the area is zero.
        /// </summary>
        private static BrineZo.Domain.Geometria.AnelPoligonal NormalizarSentido(BrineZo.Domain.Geometria.AnelPoligonal anel)
        {
            if (anel.AreaComSinal() < 0.0)
                return new BrineZo.Domain.Geometria.AnelPoligonal(anel.Pontos.Reverse());

            return anel;
        }

        /// <summary>
        /// Returns the translations that keep every vertex of the part, as given, inside the sheet
        /// rectangle widened by the cavity margin. No spacing is applied, and the sheet ring is
        /// used in its own coordinates without normalising.
        /// </summary>
        public BrineZo.Domain.RegiaoNfp CalcularAreaUtilNaChapa(
            BrineZo.Domain.RetanguloChapa chapa,
            BrineZo.Domain.Geometria.AnelPoligonal peca)
        {
            double origemPecaX;
            double origemPecaY;
            List<BrineZo.Domain.Geometria.Ponto2D> pontosPecaNormalizados = NormalizarPorOrigem(peca, out origemPecaX, out origemPecaY);
            List<BrineZo.Domain.Geometria.Ponto2D> pontosDaChapa = chapa.ParaAnel().Pontos.ToList();

            // Sheet entries are keyed by the part signature and a width-and-height signature; the
            // spacing slot is fixed at zero.
            CacheChave chave = new CacheChave(
                CalcularAssinatura(pontosPecaNormalizados),
                CalcularAssinaturaChapa(chapa),
                espacamentoMm: 0.0);

            BrineZo.Domain.RegiaoNfp regiaoNormalizada;
            CacheEntrada entradaCacheada;
            if (_cacheAreaUtilNaChapa.TryGetValue(chave, out entradaCacheada) && ConferirCacheBate(entradaCacheada, pontosPecaNormalizados, pontosDaChapa))
            {
                Diagnostico.RegistrarCacheChapa(acertou: true);
                regiaoNormalizada = entradaCacheada.Resultado;
            }
            else
            {
                Diagnostico.RegistrarCacheChapa(acertou: false);

                BrineZo.Domain.Geometria.AnelPoligonal pecaNormalizada = new BrineZo.Domain.Geometria.AnelPoligonal(pontosPecaNormalizados);

                Stopwatch cronometro = Stopwatch.StartNew();
                regiaoNormalizada = CalcularErosaoDeContainer(chapa.ParaAnel(), pecaNormalizada);
                cronometro.Stop();

                Diagnostico.RegistrarErosaoChapa(cronometro.ElapsedTicks);

                // PontosB holds the sheet's corners, so a hit is also checked against the sheet's size.
                _cacheAreaUtilNaChapa[chave] = new CacheEntrada(pontosPecaNormalizados, pontosDaChapa, regiaoNormalizada);
            }

            // The region was built for the part moved so its minimum corner sits at the origin, so
            // subtracting that corner gives the translations for the part as passed. Example: a
            // part with minimum corner (30, 40) moves the region by (-30, -40).
            return TransladarRegiao(regiaoNormalizada, -origemPecaX, -origemPecaY);
        }

        /// <summary>
        /// Returns the translations that keep every vertex of the part, grown by espacamentoMm,
        /// inside the hole, in the frame of the rings passed in.
        /// </summary>
        public BrineZo.Domain.RegiaoNfp CalcularAreaUtilDentroDoFuro(
            BrineZo.Domain.Geometria.AnelPoligonal furo,
            BrineZo.Domain.Geometria.AnelPoligonal peca,
            double espacamentoMm = 0.0)
        {
            double origemFuroX;
            double origemFuroY;
            List<BrineZo.Domain.Geometria.Ponto2D> pontosFuroNormalizados = NormalizarPorOrigem(furo, out origemFuroX, out origemFuroY);

            double origemPecaX;
            double origemPecaY;
            List<BrineZo.Domain.Geometria.Ponto2D> pontosPecaNormalizados = NormalizarPorOrigem(peca, out origemPecaX, out origemPecaY);

            CacheChave chave = new CacheChave(
                CalcularAssinatura(pontosFuroNormalizados),
                CalcularAssinatura(pontosPecaNormalizados),
                espacamentoMm);

            BrineZo.Domain.RegiaoNfp regiaoNormalizada;
            CacheEntrada entradaCacheada;
            if (_cacheAreaUtilDentroDoFuro.TryGetValue(chave, out entradaCacheada) && ConferirCacheBate(entradaCacheada, pontosFuroNormalizados, pontosPecaNormalizados))
            {
                Diagnostico.RegistrarCacheFuro(acertou: true);
                regiaoNormalizada = entradaCacheada.Resultado;
            }
            else
            {
                Diagnostico.RegistrarCacheFuro(acertou: false);

                BrineZo.Domain.Geometria.AnelPoligonal furoNormalizado = new BrineZo.Domain.Geometria.AnelPoligonal(pontosFuroNormalizados);
                BrineZo.Domain.Geometria.AnelPoligonal pecaNormalizada = new BrineZo.Domain.Geometria.AnelPoligonal(pontosPecaNormalizados);

                // With positive spacing the part is inflated before erosion and oriented both
                // before and after, so the clearance is kept from the hole wall. The inflated ring
                // stays in the normalised frame, so the result still describes translations of the
                // part itself.
                BrineZo.Domain.Geometria.AnelPoligonal pecaComFolga = espacamentoMm > 0.0
                    ? NormalizarSentido(ClipperConversao.Inflar(NormalizarSentido(pecaNormalizada), espacamentoMm))
                    : pecaNormalizada;

                Stopwatch cronometro = Stopwatch.StartNew();
                regiaoNormalizada = CalcularErosaoDeContainer(furoNormalizado, pecaComFolga);
                cronometro.Stop();

                Diagnostico.RegistrarErosaoFuro(cronometro.ElapsedTicks);

                _cacheAreaUtilDentroDoFuro[chave] = new CacheEntrada(pontosFuroNormalizados, pontosPecaNormalizados, regiaoNormalizada);
            }

            // The hole was shifted by its corner oH and the part by oP, so oH - oP is added back.
            // Example: oH = (200, 100) and oP = (0, 0) give (200, 100).
            double deslocX = origemFuroX - origemPecaX;
            double deslocY = origemFuroY - origemPecaY;
            return TransladarRegiao(regiaoNormalizada, deslocX, deslocY);
        }

        /// <summary>
        /// Intersects copies of the container shifted by minus each part vertex, which yields the
        /// translations that put every vertex inside the container. Example: a 100 by 50 rectangle
        /// at the origin and a 10 by 10 square with a corner at the origin give the box from (0, 0)
        /// to (90, 40), widened by the margin towards +X and +Y.
        /// </summary>
        private static BrineZo.Domain.RegiaoNfp CalcularErosaoDeContainer(
            BrineZo.Domain.Geometria.AnelPoligonal container,
            BrineZo.Domain.Geometria.AnelPoligonal peca)
        {
            Clipper2Lib.Path64 caminhoContainer = ClipperConversao.ParaPath64(NormalizarSentido(container), refletir: false);
            // An exact fit leaves a region of zero area, which Clipper drops, so the container is made
            // MargemDeToleranciaCavidadeMm larger towards +X and +Y only (its Minkowski sum with that
            // square): the part keeps its lower-left place and reaches at most that far past the far walls.
            double margem = ClipperConversao.MargemDeToleranciaCavidadeMm;
            Clipper2Lib.Path64 quadradoDaMargem = ClipperConversao.ParaPath64(new BrineZo.Domain.RetanguloChapa(margem, margem).ParaAnel());
            // The union can return several paths, and only the one with the largest absolute area
            // is kept as the container outline.
            caminhoContainer = Clipper2Lib.Clipper.Union(Clipper2Lib.Clipper.MinkowskiSum(quadradoDaMargem, caminhoContainer, isClosed: true),
                new Clipper2Lib.Paths64 { caminhoContainer }, Clipper2Lib.FillRule.NonZero).OrderByDescending(c => Math.Abs(Clipper2Lib.Clipper.Area(c))).First();

            // A part with no vertices constrains nothing, so the whole widened container is
            // returned.
            if (peca.Pontos.Count == 0)
            {
                Clipper2Lib.Paths64 intactoDoContainer = new Clipper2Lib.Paths64();
                intactoDoContainer.Add(caminhoContainer);
                return ClipperConversao.ParaRegiaoNfp(intactoDoContainer);
            }

            Clipper2Lib.Paths64 acumulado = null;
            IReadOnlyList<BrineZo.Domain.Geometria.Ponto2D> pontos = peca.Pontos;
            for (int i = 0; i < pontos.Count; i++)
            {
                BrineZo.Domain.Geometria.Ponto2D ponto = pontos[i];
                Clipper2Lib.Path64 translacaoDoContainer = ClipperConversao.Transladar(caminhoContainer, -ponto.X, -ponto.Y);

                if (acumulado == null)
                {
                    acumulado = new Clipper2Lib.Paths64();
                    acumulado.Add(translacaoDoContainer);
                }
                else
                {
                    Clipper2Lib.Paths64 atual = acumulado;
                    Clipper2Lib.Paths64 novo = new Clipper2Lib.Paths64();
                    novo.Add(translacaoDoContainer);
                    acumulado = Clipper2Lib.Clipper.Intersect(atual, novo, Clipper2Lib.FillRule.NonZero);
                }

                // Once the intersection is empty, no later vertex can restore it, so the loop
                // stops and an empty region is returned.
                if (acumulado.Count == 0)
                    break;
            }

            return ClipperConversao.ParaRegiaoNfp(acumulado);
        }

        /// <summary>
        /// Removes the union of all subtrahend regions from the minuend in a single Difference
        /// call, after dropping or clipping rings that lie away from the minuend.
        /// </summary>
        public BrineZo.Domain.RegiaoNfp SubtrairVarios(
            BrineZo.Domain.RegiaoNfp minuendo,
            System.Collections.Generic.IReadOnlyList<BrineZo.Domain.RegiaoNfp> subtraendos)
        {
            // These early returns hand back the minuend instance itself and record no time.
            if (minuendo.Vazia || subtraendos == null || subtraendos.Count == 0)
                return minuendo;

            Stopwatch cronometroSubtracao = Stopwatch.StartNew();

            Clipper2Lib.Paths64 minuendoComOrientacao = ClipperConversao.ParaPaths64(minuendo);

            Clipper2Lib.Rect64 janela = Clipper2Lib.Clipper.GetBounds(minuendoComOrientacao);
            // The margin is in Clipper integer units. The clip window exceeds the minuend's bounds
            // by this margin, so the straight edges that RectClip adds fall outside the minuend
            // and cannot cut into it.
            long margemIgnoracao = 1000L;
            janela = new Clipper2Lib.Rect64(
                janela.left - margemIgnoracao,
                janela.top - margemIgnoracao,
                janela.right + margemIgnoracao,
                janela.bottom + margemIgnoracao);

            Clipper2Lib.Paths64 caminhosSubtraendos = new Clipper2Lib.Paths64();
            foreach (BrineZo.Domain.RegiaoNfp subtraendo in subtraendos)
            {
                if (subtraendo == null)
                    continue;

                foreach (BrineZo.Domain.Geometria.AnelPoligonal anelBruto in subtraendo.Aneis)
                {
                    Clipper2Lib.Path64 caminho = ClipperConversao.ParaPath64(anelBruto, refletir: false);
                    if (caminho.Count < 3)
                        continue;

                    Clipper2Lib.Rect64 boundsDoAnel = Clipper2Lib.Clipper.GetBounds(caminho);
                    // A ring whose bounds miss the window cannot overlap the minuend, so it is
                    // left out of the Difference.
                    if (!janela.Intersects(boundsDoAnel))
                        continue;

                    if (janela.Contains(boundsDoAnel))
                    {
                        // Rings keep their orientation: outlines are positive and add up under
                        // NonZero where regions overlap, and a hole cancels its own outline.
                        caminhosSubtraendos.Add(caminho);
                        continue;
                    }

                    Clipper2Lib.Rect64 janelaDoCorte = janela;
                    Clipper2Lib.Paths64 caminhosGrandes = new Clipper2Lib.Paths64();
                    caminhosGrandes.Add(caminho);

                    // A ring that crosses the window is clipped to it, which keeps only the part
                    // that can touch the minuend and shrinks the input to Difference.
                    Clipper2Lib.Paths64 recortados = Clipper2Lib.Clipper.RectClip(janelaDoCorte, caminhosGrandes);
                    foreach (Clipper2Lib.Path64 recortado in recortados)
                    {
                        if (recortado.Count < 3)
                            continue;

                        caminhosSubtraendos.Add(recortado);
                    }
                }
            }

            BrineZo.Domain.RegiaoNfp resultado;
            // When every ring was dropped, the minuend is returned unchanged as the same instance.
            if (caminhosSubtraendos.Count == 0)
            {
                resultado = minuendo;
            }
            else
            {
                Clipper2Lib.Paths64 diferenca = Clipper2Lib.Clipper.Difference(
                    minuendoComOrientacao, caminhosSubtraendos, Clipper2Lib.FillRule.NonZero);

                resultado = ClipperConversao.ParaRegiaoNfp(diferenca);
            }

            cronometroSubtracao.Stop();
            Diagnostico.RegistrarSubtrair(cronometroSubtracao.ElapsedTicks);

            return resultado;
        }

        /// <summary>
        /// Computes the no-fit region between the stationary base at its angle and offset and the
        /// moving base at its angle. Only the angle difference goes into CalcularNfp, and the
        /// result is then rotated by the stationary angle and moved by its offset. Pairs with the
        /// same base rings and the same angle difference therefore reuse one cache entry.
        /// </summary>
        public BrineZo.Domain.RegiaoNfp CalcularNfpPorAnguloRelativo(
            BrineZo.Domain.Geometria.AnelPoligonal baseEstacionaria,
            double anguloEstacionaria,
            double dxEstacionaria,
            double dyEstacionaria,
            BrineZo.Domain.Geometria.AnelPoligonal baseMovel,
            double anguloMovel,
            double espacamentoMm = 0.0)
        {
            double anguloEst = NormalizarAngulo(anguloEstacionaria);
            // Example: stationary at 350 and moving at 20 degrees give anguloEst = 350 and a
            // relative angle of -330 normalised to 30.
            double anguloRelativo = NormalizarAngulo(anguloMovel - anguloEstacionaria);

            BrineZo.Domain.Geometria.AnelPoligonal movelEscolhida = Rotacionada(baseMovel, anguloRelativo);
            BrineZo.Domain.RegiaoNfp regiaoCentradaNaEstacionaria = CalcularNfp(baseEstacionaria, movelEscolhida, espacamentoMm);

            if (regiaoCentradaNaEstacionaria.Vazia)
                return regiaoCentradaNaEstacionaria;

            if (anguloEst == 0.0)
                return TransladarRegiao(regiaoCentradaNaEstacionaria, dxEstacionaria, dyEstacionaria);

            return new BrineZo.Domain.RegiaoNfp(
                regiaoCentradaNaEstacionaria.Aneis
                    .Select(a => a.Rotacionar(anguloEst).Deslocar(dxEstacionaria, dyEstacionaria))
                    .ToList());
        }

        /// <summary>
        /// Caches rotated rings by ring and by the angle rounded to millionths of a degree; an
        /// angle of 0 returns the ring itself. Under concurrent calls the factory may run more than
        /// once, but only one value is kept.
        /// </summary>
        private BrineZo.Domain.Geometria.AnelPoligonal Rotacionada(
            BrineZo.Domain.Geometria.AnelPoligonal contorno,
            double anguloGraus)
        {
            if (anguloGraus == 0.0)
                return contorno;

            long anguloEmEscala = (long)Math.Round(anguloGraus * 1000000.0);

            return _rotacionadas.GetOrAdd(
                (contorno, anguloEmEscala),
                chaveCache => chaveCache.contorno.Rotacionar(anguloGraus));
        }

        /// <summary>
        /// Maps any angle into [0, 360), snaps values within 1e-9 of 0 or 360 to 0 and rounds to
        /// nine decimals, so equal angles compare equal. Example: -90 % 360 is -90, and adding 360
        /// gives 270; 720 gives 0.
        /// </summary>
        private static double NormalizarAngulo(double graus)
        {
            double normalizado = graus % 360.0;
            if (normalizado < 0.0)
                normalizado += 360.0;

            if (normalizado < 0.000000001 || normalizado > 359.999999999)
                return 0.0;

            return Math.Round(normalizado, 9);
        }

        /// <summary>
        /// Removes one region from another in a single Difference, without the window clipping of
        /// SubtrairVarios; a null subtraendo is not skipped here, since its Vazia is read.
        /// </summary>
        public BrineZo.Domain.RegiaoNfp Subtrair(BrineZo.Domain.RegiaoNfp minuendo, BrineZo.Domain.RegiaoNfp subtraendo)
        {
            if (minuendo.Vazia || subtraendo.Vazia)
                return minuendo;

            Stopwatch cronometroSubtracao = Stopwatch.StartNew();

            Clipper2Lib.Paths64 resultado = ClipperConversao.ParaPaths64(minuendo);

            // All subtrahend rings go into one Difference, as in SubtrairVarios, so a hole ring
            // cancels its outline under NonZero and the hole is not removed.
            resultado = Clipper2Lib.Clipper.Difference(resultado, ClipperConversao.ParaPaths64(subtraendo), Clipper2Lib.FillRule.NonZero);

            cronometroSubtracao.Stop();
            Diagnostico.RegistrarSubtrair(cronometroSubtracao.ElapsedTicks);

            return ClipperConversao.ParaRegiaoNfp(resultado);
        }

        #region Helpers compartilhados entre CalcularNfp, CalcularAreaUtilNaChapa e CalcularAreaUtilDentroDoFuro.

        /// <summary>
        /// Returns a new list shifted so the bounding box's minimum corner, which need not be a
        /// vertex, sits at the origin, and outputs that corner. Example: (5, 8), (15, 8), (15, 20)
        /// give corner (5, 8) and points (0, 0), (10, 0), (10, 12). For an empty ring the list is
        /// empty and both outputs stay at double.MaxValue.
        /// </summary>
        private static List<BrineZo.Domain.Geometria.Ponto2D> NormalizarPorOrigem(
            BrineZo.Domain.Geometria.AnelPoligonal anel,
            out double minX,
            out double minY)
        {
            minX = double.MaxValue;
            minY = double.MaxValue;

            foreach (BrineZo.Domain.Geometria.Ponto2D ponto in anel.Pontos)
            {
                if (ponto.X < minX) minX = ponto.X;
                if (ponto.Y < minY) minY = ponto.Y;
            }

            List<BrineZo.Domain.Geometria.Ponto2D> pontosNormalizados = new List<BrineZo.Domain.Geometria.Ponto2D>(anel.Pontos.Count);
            foreach (BrineZo.Domain.Geometria.Ponto2D ponto in anel.Pontos)
                pontosNormalizados.Add(new BrineZo.Domain.Geometria.Ponto2D(ponto.X - minX, ponto.Y - minY));

            return pontosNormalizados;
        }

        /// <summary>
        /// With an empty region or a zero shift the same instance is returned, so callers can
        /// receive the very object stored in a cache.
        /// </summary>
        private static BrineZo.Domain.RegiaoNfp TransladarRegiao(BrineZo.Domain.RegiaoNfp regiao, double dx, double dy)
        {
            if (regiao.Vazia || (dx == 0.0 && dy == 0.0))
                return regiao;

            return new BrineZo.Domain.RegiaoNfp(
                regiao.Aneis
                    .Select(anel => anel.Deslocar(dx, dy))
                    .ToList());
        }

        /// <summary>
        /// Order-dependent hash of the point count and each coordinate rounded to thousandths, so
        /// the same outline starting at another vertex gets another signature. Example: one point
        /// (1.2344, 0) gives 17*31+1 = 528, then 528*31+1234 = 17602, then 17602*31+0 = 545662.
        /// </summary>
        private static long CalcularAssinatura(System.Collections.Generic.List<BrineZo.Domain.Geometria.Ponto2D> normalizados)
        {
            long hash = 17;
            hash = hash * 31 + normalizados.Count;

            foreach (BrineZo.Domain.Geometria.Ponto2D ponto in normalizados)
            {
                long xEmEscala = (long)Math.Round(ponto.X * 1000.0);
                long yEmEscala = (long)Math.Round(ponto.Y * 1000.0);
                hash = hash * 31 + xEmEscala;
                hash = hash * 31 + yEmEscala;
            }

            return hash;
        }

        private static long CalcularAssinaturaChapa(BrineZo.Domain.RetanguloChapa chapa)
        {
            // Example: a 3000 by 1500 sheet gives 3000000 * 31 + 1500000 = 94500000.
            long larguraEmEscala = (long)Math.Round(chapa.Largura * 1000.0);
            long alturaEmEscala = (long)Math.Round(chapa.Altura * 1000.0);
            // Different width and height pairs can map to the same value, so a hit also compares
            // the sheet's corners.
            return larguraEmEscala * 31 + alturaEmEscala;
        }

        /// <summary>
        /// Argument order must match the order used when the entry was stored: stationary then
        /// moving, part then sheet corners, or hole then part.
        /// </summary>
        private static bool ConferirCacheBate(
            CacheEntrada entrada,
            System.Collections.Generic.List<BrineZo.Domain.Geometria.Ponto2D> normalizadaA,
            System.Collections.Generic.List<BrineZo.Domain.Geometria.Ponto2D> normalizadaB)
        {
            return PontosIguais(entrada.PontosA, normalizadaA)
                && PontosIguais(entrada.PontosB, normalizadaB);
        }

        /// <summary>
        /// Lists match only when their counts are equal and each coordinate at the same index lies
        /// within 0.0005, which is half the thousandth used by the signatures.
        /// </summary>
        private static bool PontosIguais(System.Collections.Generic.List<BrineZo.Domain.Geometria.Ponto2D> a,
            System.Collections.Generic.List<BrineZo.Domain.Geometria.Ponto2D> b)
        {
            if (a.Count != b.Count)
                return false;

            for (int i = 0; i < a.Count; i++)
            {
                if (Math.Abs(a[i].X - b[i].X) > 0.0005 || Math.Abs(a[i].Y - b[i].Y) > 0.0005)
                    return false;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Shared by every calculation in this instance for timings and for cache hit and miss
        /// counts.
        /// </summary>
        public DiagnosticoDeDesempenho Diagnostico { get; } = new DiagnosticoDeDesempenho();

        /// <summary>
        /// Entries in these private caches are only added or overwritten, never removed, so each
        /// cache grows for the lifetime of the instance; ConcurrentDictionary lets concurrent calls
        /// read and write them.
        /// </summary>
        private readonly ConcurrentDictionary<CacheChave, CacheEntrada> _cacheNfp
            = new ConcurrentDictionary<CacheChave, CacheEntrada>();

        private readonly ConcurrentDictionary<CacheChave, CacheEntrada> _cacheAreaUtilNaChapa
            = new ConcurrentDictionary<CacheChave, CacheEntrada>();

        private readonly ConcurrentDictionary<CacheChave, CacheEntrada> _cacheAreaUtilDentroDoFuro
            = new ConcurrentDictionary<CacheChave, CacheEntrada>();

        private readonly ConcurrentDictionary<(BrineZo.Domain.Geometria.AnelPoligonal contorno, long anguloEmEscala), BrineZo.Domain.Geometria.AnelPoligonal> _rotacionadas
            = new ConcurrentDictionary<(BrineZo.Domain.Geometria.AnelPoligonal, long), BrineZo.Domain.Geometria.AnelPoligonal>();

        /// <summary>
        /// Cache key of two signatures and the exact spacing. All three caches use this struct, and
        /// they are kept in separate dictionaries because A and B stand for different rings in
        /// each.
        /// </summary>
        private struct CacheChave : System.IEquatable<CacheChave>
        {
            private readonly long _assinaturaA;
            private readonly long _assinaturaB;
            private readonly double _espacamentoMm;

            public CacheChave(long assinaturaA, long assinaturaB, double espacamentoMm)
            {
                _assinaturaA = assinaturaA;
                _assinaturaB = assinaturaB;
                _espacamentoMm = espacamentoMm;
            }

            public bool Equals(CacheChave outra)
            {
                return _assinaturaA == outra._assinaturaA && _assinaturaB == outra._assinaturaB && _espacamentoMm.Equals(outra._espacamentoMm);
            }

            public override bool Equals(object obj)
            {
                return obj is CacheChave outra && Equals(outra);
            }

            public override int GetHashCode()
            {
                return ((17 * 31) + _assinaturaA.GetHashCode()) * 31 * 31 + _assinaturaB.GetHashCode() * 31 + _espacamentoMm.GetHashCode();
            }
        }

        #region Classes internas para cache e auditoria de chamadas do NFP.

        /// <summary>
        /// Keeps the normalised points that produced a result so cache hits can be verified.
        /// PontosB holds the sheet's corners for sheet entries.
        /// </summary>
        private class CacheEntrada
        {
            /// <summary>
            /// These lists are held by reference and compared against new inputs on every hit, so
            /// they must not be modified after storing.
            /// </summary>
            public readonly List<BrineZo.Domain.Geometria.Ponto2D> PontosA;
            public readonly List<BrineZo.Domain.Geometria.Ponto2D> PontosB;
            public readonly BrineZo.Domain.RegiaoNfp Resultado;

            public CacheEntrada(
                List<BrineZo.Domain.Geometria.Ponto2D> pontosA,
                List<BrineZo.Domain.Geometria.Ponto2D> pontosB,
                BrineZo.Domain.RegiaoNfp resultado)
            {
                PontosA = pontosA;
                PontosB = pontosB;
                Resultado = resultado;
            }
        }

        /// <summary>
        /// Filled by CalcularNfpSemCache; the tick fields are Stopwatch ticks, counted at
        /// Stopwatch.Frequency, not TimeSpan ticks.
        /// </summary>
        private struct MedicaoInternaDoNfp
        {
            public long TicksInflar;
            public long TicksMinkowski;
            public long TicksUnion;
            public int PontosMovelComEspacamento;
            public int FragmentosMinkowski;
        }

        #endregion
    }
}
