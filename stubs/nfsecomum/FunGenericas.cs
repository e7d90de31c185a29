// Stand-in das funções genéricas do integrador NFS-e: parâmetros do Configurador.xml por prestador.
using System.IO;
using System.Xml;

namespace Funcoes {

    public static class FunGenericas {
        // Texto do elemento "nome" em <Prestador Cnpj="..."> do Configurador.xml; "" quando não há.
        public static string BuscaComplementosConfigurador(string cnpj, string nome) {
            if (!File.Exists("Configurador.xml")) return "";
            XmlDocument doc = new XmlDocument();
            doc.Load("Configurador.xml");
            foreach (XmlElement prestador in doc.GetElementsByTagName("Prestador")) {
                if (prestador.GetAttribute("Cnpj") == cnpj && prestador[nome] != null) return prestador[nome].InnerText.Trim();
            }
            return "";
        }

        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj) {
            return BuscaComplementosConfigurador(cnpj, "NumeroNotaPrefeitura").Equals("sim");
        }

        // Número ABRASF de 15 dígitos (ano + número): sem os 4 dígitos do ano.
        public static string retornaNumeroNfse(string numero) {
            return numero.Trim().Length > 11 ? numero.Trim().Substring(4) : numero;
        }
    }
}
