using System;
using System.Collections.Generic;
using BridaRix.Domain.Consumo;

namespace BridaRix.Application.Interfaces
{
    /// <summary>
    /// O cadastro de materiais — de onde o material de cada mapa de corte vem. O nome e o código do
    /// material em si são quem mexe neles, à mão, no modal de Mapas de Corte; o cadastro é o que
    /// garante que dois operadores chamem o mesmo material do mesmo jeito.
    /// </summary>
    public interface IMateriaisService
    {
        /// <summary>
        /// O cadastro atual, junto do carimbo da leitura — é ela que quem salva confere para saber se o
        /// que este processo tem ainda é o que está no arquivo.
        /// </summary>
        CadastroDeMateriais Obter(out DateTime carimbo);

        /// <summary>
        /// Grava o cadastro. Devolve o carimbo novo, que é o que a tela guarda — sem ele, a gravação
        /// seguinte se recusaria a sair porque este próprio processo já havia mexido no arquivo.
        /// </summary>
        DateTime Salvar(CadastroDeMateriais cadastro, DateTime carimboDaLeitura, bool forcar);

        /// <summary>
        /// O entrelaçado padrão do dourado cruzado do código: 54,3 — o valor que corre o mapa de corte
        /// inteiro, em todo material que ainda não se escolheu — para o código dado: cadastrado, volta
        /// com as cinco fórmulas; senão, vem só a padrão, sem código, e a própria tela vê que não é de
        /// ninguém para escrever o códigos em cima disso.
        /// </summary>
        MaterialDeCorte ObterOuPadrao(string codigo, string descricao, out bool cadastrado);

        /// <summary>
        /// Incorpora ao cadastro os materiais dos mapas que ele ainda não conhecia. Chamado ao salvar
        /// um mapa, depois que os materiais dele foram conferidos — assim a gravação do mapa leva o
        /// material junto, e a do cadastro o guarda caso o mapa seja descartado.
        /// </summary>
        List<MaterialDeCorte> IncorporarDosMapas(IEnumerable<MapaDeCorte> mapas);
    }
}
