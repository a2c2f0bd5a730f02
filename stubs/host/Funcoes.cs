// Stand-in: the host program's library Funcoes (its settings and number helpers), not part of the project.
using System.IO;
using System.Linq;

namespace Funcoes
{
    public static class FunGenericas
    {
        // Arquivo de parâmetros do hospedeiro: um CNPJ por linha que mantém o número da nota da prefeitura
        public const string ARQUIVO_PARAM_NUMERO_NOTA = "param_numero_nota_prefeitura.txt";

        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            return File.Exists(ARQUIVO_PARAM_NUMERO_NOTA) && File.ReadLines(ARQUIVO_PARAM_NUMERO_NOTA).Any(l => l.Trim() == cnpj);
        }

        // 15 dígitos: ano (4) e sequência (11); devolve a sequência sem zeros à esquerda
        public static string retornaNumeroNfse(string numero)
        {
            if (numero.Length == 15)
                numero = numero.Substring(4);
            return numero.TrimStart('0');
        }
    }
}
