/*
 * Checks the plug-in's version and URLs, then its send, synchronous send, substitution and cancel
 * paths against the local server, by looking for fragments in the response strings. Some tests
 * chain calls whose outcome depends on server state built earlier in the same test: resending RPS
 * 1 gets E10, and cancelling an NFS-e that is already cancelled gets E79.
 */
using System.Xml.Schema;
using Xunit;

namespace tests {

    public class EnvioTests : Ambiente {

        [Fact]
        public void VersaoEUrlsDoPlugin() {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("12", versao);
            Assert.StartsWith("https://govdigital.com.br/ws/", producao);
            Assert.StartsWith("https://homolog.govdigital.com.br/ws/", homologacao);
        }

        [Fact]
        public void LoteComDiscriminacaoVaziaRecusadoPeloSchemaAntesDoEnvio() {
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>("enviar-rps1.xml");
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = "";

            // An empty Discriminacao fails schema validation, and the plug-in call throws before
            // any request reaches the server.
            Assert.Throws<XmlSchemaValidationException>(() => Envia(envio));
        }

        [Fact]
        public void EnviaLoteEDevolveNfseEProtocolo() {
            string resposta = Envia("enviar-rps1.xml");

            Assert.Contains("<NumeroLote>1</NumeroLote>", resposta);
            Assert.Contains("<Protocolo>1</Protocolo>", resposta);
        }

        [Fact]
        public void SubstituiNfseCancelandoAAnteriorNaPrefeitura() {
            Envia("enviar-rps1.xml");
            Configurador("<opsubstituirnf>nao</opsubstituirnf>");
            // With opsubstituirnf set to nao, the plug-in refuses the substitution with E98.
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo>", Envia("substituir-rps2.xml"));
            Configurador("<opsubstituirnf>sim</opsubstituirnf>");
            string resposta = Envia("substituir-rps2.xml");

            Assert.Contains("<NumeroLote>2</NumeroLote>", resposta);
            Assert.Contains("<Protocolo>2.A</Protocolo>", resposta);
            // The substitution already cancelled NFS-e 1 at the prefeitura, so a direct cancel of
            // it returns E79.
            Assert.Contains("<Codigo>E79</Codigo>", Cancela("1"));
        }

        [Fact]
        public void EnviaLoteSincronoEDevolveNfseEProtocolo() {
            string resposta = EnviaSincrono("enviarsincrono-rps3.xml");

            // Lot 1 and protocol 1 are expected because each test starts with a fresh server.
            Assert.Contains("<NumeroLote>1</NumeroLote>", resposta);
            Assert.Contains("<Protocolo>1</Protocolo>", resposta);
        }

        [Fact]
        public void CancelaNfseEDevolveConfirmacao() {
            Envia("enviar-rps1.xml");
            string resposta = Cancela("1");

            // The confirmation echoes the cancelled number and the provider's CNPJ, and also
            // carries cancel code 2 and a timestamp.
            Assert.Contains("<Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>1</Numero><CpfCnpj><Cnpj>" + CNPJ + "</Cnpj>", resposta);
            Assert.Contains("<CodigoCancelamento>2</CodigoCancelamento>", resposta);
            Assert.Contains("<DataHora>", resposta);
        }

        [Fact]
        public void ErrosDaPrefeituraVoltamEmListaMensagemRetorno() {
            Envia("enviar-rps1.xml");
            // Both the asynchronous and the synchronous path report the prefeitura's duplicate-RPS
            // error in the same ListaMensagemRetorno shape.
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo>", Envia("enviar-rps1.xml"));
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo>", EnviaSincrono("enviar-rps1.xml"));

            Cancela("1");
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E79</Codigo>", Cancela("1"));
            // Once NFS-e 1 is cancelled, substituting it fails with the same E79.
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E79</Codigo>", Envia("substituir-rps2.xml"));
        }
    }
}
