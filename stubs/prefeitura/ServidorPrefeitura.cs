// Stand-in do web service NFS-e do município (SOAP, ABRASF 2.0x), que não se tem aqui.
// Emite, substitui e cancela NFS-e em memória e responde na forma que o plug-in lê.
// Uso: prefeitura <porta>   (escuta só em 127.0.0.1)
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;

namespace prefeitura {

    public class ServidorPrefeitura {

        private const string NS = "http://www.abrasf.org.br/nfse.xsd";
        private const string RAIZ = " xmlns=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns2=\"http://www.abrasf.org.br/nfse.xsd\"";

        private class Nfse {
            public string InfNfse;
            public bool Cancelada;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, int> ultimaNfse = new Dictionary<string, int>();
        private readonly Dictionary<string, Nfse> notas = new Dictionary<string, Nfse>();
        private readonly HashSet<string> rpsEmitidos = new HashSet<string>();
        private int ultimoProtocolo;

        public ServidorPrefeitura(int porta) {
            listener.Prefixes.Add("http://127.0.0.1:" + porta + "/");
        }

        public void Inicia() {
            listener.Start();
            new Thread(Escuta) { IsBackground = true }.Start();
        }

        public void Para() {
            listener.Close();
        }

        private void Escuta() {
            while (true) {
                HttpListenerContext contexto;
                try {
                    contexto = listener.GetContext();
                }
                catch (Exception) {
                    return;
                }
                Atende(contexto);
            }
        }

        private void Atende(HttpListenerContext contexto) {
            string corpo;
            try {
                XmlDocument soap = new XmlDocument();
                soap.Load(contexto.Request.InputStream);
                XmlElement pedido = (XmlElement)soap.SelectSingleNode("//*[local-name()='Body']/*");
                string operacao = pedido.LocalName.Replace("Request", "");
                XmlDocument dados = new XmlDocument();
                dados.LoadXml(pedido.GetElementsByTagName("nfseDadosMsg", "*")[0].InnerText);

                string saida;
                if (!AssinaturasValidas(dados)) saida = Erro(operacao == "RecepcionarLoteRpsSincrono" ? "EnviarLoteRpsSincronoResposta" : operacao + "Resposta",
                                                             "E1", "Assinatura digital inválida.", "Assine o XML com o certificado e não o altere depois.");
                else if (operacao == "RecepcionarLoteRpsSincrono") saida = Recepciona(dados);
                else if (operacao == "SubstituirNfse") saida = Substitui(dados);
                else if (operacao == "CancelarNfse") saida = Cancela(dados);
                else throw new InvalidOperationException("Operação desconhecida: " + operacao);

                corpo = "<" + operacao + "Response xmlns=\"http://nfse.abrasf.org.br\"><outputXML>" + SecurityElement.Escape(saida) +
                        "</outputXML></" + operacao + "Response>";
            }
            catch (Exception e) {
                contexto.Response.StatusCode = 500;
                corpo = "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>";
            }
            byte[] bytes = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + corpo + "</soap:Body></soap:Envelope>");
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.ContentLength64 = bytes.Length;
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }

        // Cada Signature confere com a chave do seu KeyInfo e com o elemento ao lado dela que tem o Id referido.
        private static bool AssinaturasValidas(XmlDocument dados) {
            foreach (XmlElement elemento in dados.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)) {
                Assinatura assinatura = new Assinatura(elemento);
                if (!assinatura.CheckSignature()) return false;
            }
            return true;
        }

        private class Assinatura : SignedXml {
            private readonly XmlElement elemento;

            public Assinatura(XmlElement elemento) : base(elemento.OwnerDocument) {
                this.elemento = elemento;
                LoadXml(elemento);
            }

            public override XmlElement GetIdElement(XmlDocument doc, string id) {
                foreach (XmlNode irmao in elemento.ParentNode.ChildNodes) {
                    if (irmao is XmlElement && ((XmlElement)irmao).GetAttribute("Id") == id) return (XmlElement)irmao;
                }
                return null;
            }
        }

        private string Recepciona(XmlDocument dados) {
            XmlNodeList declaracoes = dados.GetElementsByTagName("InfDeclaracaoPrestacaoServico", NS);
            foreach (XmlElement inf in declaracoes) {
                if (rpsEmitidos.Contains(ChaveRps(inf))) return RpsRepetido("EnviarLoteRpsSincronoResposta");
            }
            string lista = "";
            foreach (XmlElement inf in declaracoes) lista += CompNfse(Emite(inf));
            return Resposta("EnviarLoteRpsSincronoResposta", E("NumeroLote", Texto(dados.DocumentElement, "NumeroLote")) + E("DataRecebimento", Agora()) +
                            E("Protocolo", ++ultimoProtocolo) + E("ListaNfse", lista));
        }

        private string Substitui(XmlDocument dados) {
            Nfse antiga;
            string erro = NfseDoPedido(dados, "SubstituirNfseResposta", out antiga);
            if (erro != null) return erro;
            XmlElement inf = Elemento(dados.DocumentElement, "InfDeclaracaoPrestacaoServico");
            if (rpsEmitidos.Contains(ChaveRps(inf))) return RpsRepetido("SubstituirNfseResposta");

            antiga.Cancelada = true;
            Nfse nova = Emite(inf);
            return Resposta("SubstituirNfseResposta", E("RetSubstituicao", E("NfseSubstituida", CompNfse(antiga)) + E("NfseSubstituidora", CompNfse(nova))));
        }

        private string Cancela(XmlDocument dados) {
            Nfse nfse;
            string erro = NfseDoPedido(dados, "CancelarNfseResposta", out nfse);
            if (erro != null) return erro;

            nfse.Cancelada = true;
            string pedido = E("Pedido", Copia(Elemento(dados.DocumentElement, "InfPedidoCancelamento")));
            return Resposta("CancelarNfseResposta", E("RetCancelamento", E("NfseCancelamento", E("Confirmacao", pedido + E("DataHora", Agora())))));
        }

        private string NfseDoPedido(XmlDocument dados, string raiz, out Nfse nfse) {
            XmlElement identificacao = Elemento(dados.DocumentElement, "IdentificacaoNfse");
            notas.TryGetValue(Cnpj(identificacao) + "." + Texto(identificacao, "Numero"), out nfse);
            if (nfse == null) return Erro(raiz, "E78", "NFS-e não encontrada.", "Informe o número de uma NFS-e emitida pelo prestador.");
            if (nfse.Cancelada) return Erro(raiz, "E79", "NFS-e já está cancelada.", "Uma NFS-e cancelada não pode ser cancelada nem substituída.");
            return null;
        }

        // Numera a NFS-e por prestador e guarda a declaração recebida, sem a assinatura.
        private Nfse Emite(XmlElement inf) {
            string cnpj = Cnpj(Elemento(inf, "Prestador"));
            int numero;
            ultimaNfse.TryGetValue(cnpj, out numero);
            ultimaNfse[cnpj] = ++numero;
            string rps = ChaveRps(inf);
            rpsEmitidos.Add(rps);

            byte[] hash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(cnpj + "." + numero + "." + rps));
            Nfse nfse = new Nfse();
            nfse.InfNfse = E("InfNfse", E("Numero", numero) + E("CodigoVerificacao", BitConverter.ToString(hash, 0, 4).Replace("-", "")) +
                             E("DataEmissao", Agora()) + E("DeclaracaoPrestacaoServico", Copia(inf)));
            notas[cnpj + "." + numero] = nfse;
            return nfse;
        }

        private static string ChaveRps(XmlElement inf) {
            XmlElement identificacao = Elemento(inf, "IdentificacaoRps");
            return Cnpj(Elemento(inf, "Prestador")) + "|" + Texto(identificacao, "Numero") + "|" + Texto(identificacao, "Serie") + "|" + Texto(identificacao, "Tipo");
        }

        private static string RpsRepetido(string raiz) {
            return Erro(raiz, "E10", "RPS já informado.", "Envie o RPS com outro número, série ou tipo.");
        }

        private static string Erro(string raiz, string codigo, string mensagem, string correcao) {
            return Resposta(raiz, E("ListaMensagemRetorno", E("MensagemRetorno", E("Codigo", codigo) + E("Mensagem", mensagem) + E("Correcao", correcao))));
        }

        private static string CompNfse(Nfse nfse) {
            return E("CompNfse", E("Nfse", nfse.InfNfse));
        }

        private static string Resposta(string raiz, string conteudo) {
            return "<ns2:" + raiz + RAIZ + ">" + conteudo + "</ns2:" + raiz + ">";
        }

        private static string E(string nome, object conteudo) {
            return "<ns2:" + nome + ">" + conteudo + "</ns2:" + nome + ">";
        }

        // O elemento recebido com os nomes ABRASF prefixados com ns2:.
        private static string Copia(XmlElement elemento) {
            string atributos = "", filhos = "";
            foreach (XmlAttribute atributo in elemento.Attributes) {
                if (!atributo.Name.StartsWith("xmlns")) atributos += " " + atributo.Name + "=\"" + SecurityElement.Escape(atributo.Value) + "\"";
            }
            foreach (XmlNode filho in elemento.ChildNodes) {
                filhos += filho is XmlElement ? Copia((XmlElement)filho) : SecurityElement.Escape(filho.Value);
            }
            return "<ns2:" + elemento.LocalName + atributos + ">" + filhos + "</ns2:" + elemento.LocalName + ">";
        }

        private static string Cnpj(XmlElement elemento) {
            return Texto(elemento, "Cnpj") + Texto(elemento, "Cpf");
        }

        private static XmlElement Elemento(XmlElement pai, string nome) {
            return (XmlElement)pai.GetElementsByTagName(nome, NS)[0];
        }

        private static string Texto(XmlElement pai, string nome) {
            XmlNodeList lista = pai.GetElementsByTagName(nome, NS);
            return lista.Count > 0 ? lista[0].InnerText : "";
        }

        private static string Agora() {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }
    }

    public static class Programa {
        public static void Main(string[] args) {
            int porta = int.Parse(args[0]);
            new ServidorPrefeitura(porta).Inicia();
            Console.WriteLine("Prefeitura (stand-in) em http://127.0.0.1:" + porta + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
