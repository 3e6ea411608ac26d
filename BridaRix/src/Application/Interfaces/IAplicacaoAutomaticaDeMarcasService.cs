using BridaRix.Domain;
using BridaRix.Domain.Geometria;

namespace BridaRix.Application.Interfaces
{
    /// <summary>
    /// Caminho automático de aplicação da marca sobre o CDR: encontra o traçado de corte, acha o
    /// ponto alto da peça e aplica — sem precisar estar em modo de Marcas, sem alinhar por cima da
    /// corcova e sem o usuário ter de desenhar régua. (docs/03 Item 5.13)
    /// </summary>
    public interface IAplicacaoAutomaticaDeMarcasService
    {
        /// <summary>
        /// Apply and count need an active document, so callers check this first.
        /// </summary>
        bool HasDoc();

        /// <summary>Peças que vão receber a marca: as selecionadas, e se nada estiver selecionado, todas as de corte.</summary>
        int ContarSelecionados();

        /// <param name="platoComoCorcova">Plateado/navalhado: a corcova é virada e a marca fica no plato.</param>
        /// <param name="escolherLocalManualmente">Se o operador já escolheu onde fica o Local da Marca.</param>
        /// <param name="alturaOndaMm">Altura da onda manual (Marcas Personalizadas); null = usa o padrão de configuração de marcas.</param>
        /// <param name="tamanho">Tamanho normalizado da marca (Normal/Large/XL). Pequena só em manual.</param>
        ResultadoAplicacaoAutomatica AplicarEmLote(bool platoComoCorcova = false,
                                                   bool escolherLocalManualmente = false,
                                                   double? alturaOndaMm = null,
                                                   TamanhoDaMarca tamanho = TamanhoDaMarca.Normal);
    }
}
