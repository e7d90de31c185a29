/*
 * Tests the plug-in's lot, NFS-e-by-RPS and NFS-e-by-number queries against the local server,
 * along with number formatting, Simples Nacional and foreign-taker handling on sends. Each query
 * helper loads an example request, overwrites one field and returns the plug-in's response string.
 * Most tests first send RPS 1 through NfseDoRps1, which reads the number and verification code
 * from the line the plug-in saved under lotes. They then check that each query returns that same
 * pair and that it archived the full synchronous-send response in xmlprefeitura.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace tests {

    public class ConsultaTests : Ambiente {

        private string ConsultaLote(string protocolo) {
            nfsetipos.BeltaroConsultarLoteRpsEnvio envio = Pedido<nfsetipos.BeltaroConsultarLoteRpsEnvio>("consultar-lote.xml");
            // Only the protocol changes; the other fields come from consultar-lote.xml.
            envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(envio, url, certificado, ref resposta);
            return resposta;
        }

        private string ConsultaNfseRps(string numeroRps) {
            nfsetipos.BeltaroConsultarNfseRpsEnvio envio = Pedido<nfsetipos.BeltaroConsultarNfseRpsEnvio>("consultar-nfse-rps.xml");
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = numeroRps;
            string resposta = "";
            plugin.BeltaroConsultarNfseRps(envio, url, certificado, ref resposta);
            return resposta;
        }

        private string ConsultaNfse(string numero) {
            nfsetipos.BeltaroConsultarNfseEnvio envio = Pedido<nfsetipos.BeltaroConsultarNfseEnvio>("consultar-nfse.xml");
            // Only the start of the range is set, so the end of the range keeps the value in the
            // example file.
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = numero;
            string resposta = "";
            plugin.BeltaroConsultarNfse(envio, url, certificado, ref resposta);
            return resposta;
        }

        // Número e código de verificação que a prefeitura deu ao RPS 1.
        private string NfseDoRps1() {
            Envia("enviar-rps1.xml");
            // Takes the word characters inside the prefixed CodigoVerificacao tag of the saved
            // line. If nothing matches, Groups[1].Value is empty, and the next assert catches
            // that.
            string codigo = Regex.Match(Guardado(CNPJ + ".1.A"), "<ns2:CodigoVerificacao>(\\w+)<").Groups[1].Value;
            Assert.NotEqual("", codigo);
            // Built without namespace prefixes, the form the plug-in uses in the responses it
            // returns.
            return "<Numero>1</Numero><CodigoVerificacao>" + codigo + "</CodigoVerificacao>";
        }

        // O XML da prefeitura que a consulta da NFS-e 1 arquivou em xmlprefeitura\ (a resposta do envio, inteira).
        private static string XmlArquivadoDaNfse1() {
            return File.ReadAllText(Path.Combine("xmlprefeitura", CNPJ + ".1.consulta.xml"));
        }

        [Fact]
        public void ConsultaLotePeloProtocolo() {
            string nfse = NfseDoRps1();
            Assert.Contains(nfse, ConsultaLote("1"));
            // The archive is the prefeitura's raw synchronous-send reply, kept with its ns2
            // prefix.
            Assert.StartsWith("<ns2:EnviarLoteRpsSincronoResposta", XmlArquivadoDaNfse1());
        }

        [Fact]
        public void ConsultaNfsePeloRpsMostraASubstituida() {
            string nfse = NfseDoRps1();
            Assert.Contains(nfse, ConsultaNfseRps("1"));
            Assert.StartsWith("<ns2:EnviarLoteRpsSincronoResposta", XmlArquivadoDaNfse1());

            // Substitution works here because the base constructor set opsubstituirnf to sim.
            Envia("substituir-rps2.xml");
            string substituta = ConsultaNfseRps("2");
            Assert.Contains("<Numero>2</Numero>", substituta);
            Assert.Contains("<NfseSubstituida>1</NfseSubstituida>", substituta);
        }

        [Fact]
        public void ConsultaNfsePeloNumeroComOuSemOAno() {
            string nfse = NfseDoRps1();
            Assert.Contains(nfse, ConsultaNfse("1"));
            Assert.StartsWith("<ns2:EnviarLoteRpsSincronoResposta", XmlArquivadoDaNfse1());
            // The same note must also be found when the number is given in the long form that the
            // test name says carries the year.
            Assert.Contains(nfse, ConsultaNfse("202600000000001"));
        }

        [Fact]
        public void FormatacaoNumeroSomadaAoRpsTiradaDaNfseEDevolvidaNaSubstituicaoENoCancelamento() {
            // Offset 1000: RPS 1 goes to the prefeitura as 1001, and NFS-e 1 comes back as 1 −
            // 1000 = −999. NFS-e 2 likewise comes back as −998, and cancelling −998 is confirmed
            // with that same number.
            Configurador("<FormatacaoNumero>1000</FormatacaoNumero><opsubstituirnf>sim</opsubstituirnf>");
            Assert.Contains("<NumeroLote>-999</NumeroLote>", Envia("enviar-rps1.xml"));
            Assert.Contains("<ns2:IdentificacaoRps><ns2:Numero>1001</ns2:Numero>", Guardado(CNPJ + ".1.A"));
            string substituicao = Envia("substituir-rps2.xml");
            Assert.Contains("<NumeroLote>-998</NumeroLote>", substituicao);
            Assert.Contains("<Protocolo>2.A</Protocolo>", substituicao);
            Assert.Contains("<Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>-998</Numero>", Cancela("-998"));

            // This rewrite adds NumeroNotaPrefeitura and drops opsubstituirnf. The RPS is still
            // sent as 1003, but NFS-e 3 comes back as 3 with no offset, and cancelling 3 confirms
            // 3.
            Configurador("<FormatacaoNumero>1000</FormatacaoNumero><NumeroNotaPrefeitura>sim</NumeroNotaPrefeitura>");
            Assert.Contains("<NumeroLote>3</NumeroLote>", Envia("enviarsincrono-rps3.xml"));
            Assert.Contains("<ns2:IdentificacaoRps><ns2:Numero>1003</ns2:Numero>", Guardado(CNPJ + ".3.A"));
            Assert.Contains("<Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>3</Numero>", Cancela("3"));
        }

        [Fact]
        public void SimplesNacionalRecebeAliquotaDoConfiguradorEIssZero() {
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>("enviar-rps1.xml");
            nfsetipos.tcInfDeclaracaoPrestacaoServico inf = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            inf.OptanteSimplesNacional = 1;
            Configurador("<simplesNacAliqISS>2.5</simplesNacAliqISS>");
            Envia(envio);
            // For a Simples Nacional provider, the saved request carries ValorIss 0 and the rate
            // read from simplesNacAliqISS.
            Assert.Contains("<ns2:ValorIss>0</ns2:ValorIss><ns2:Aliquota>2.5</ns2:Aliquota>", Guardado(CNPJ + ".1.A"));

            // The same request object is reused under RPS number 2, because resending RPS 1 would
            // be refused as a duplicate. An empty configuration then removes the rate, so neither
            // tag is sent.
            inf.Rps.IdentificacaoRps.Numero = "2";
            Configurador("");
            Envia(envio);
            Assert.DoesNotContain("<ns2:ValorIss>", Guardado(CNPJ + ".2.A"));
            Assert.DoesNotContain("<ns2:Aliquota>", Guardado(CNPJ + ".2.A"));
        }

        [Fact]
        public void TomadorEstrangeiroEnviadoSemIdentificacao() {
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>("enviar-rps1.xml");
            // With the state code set to EX, the saved Tomador starts directly with RazaoSocial,
            // with no identification element before it.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = "EX";
            Envia(envio);
            Assert.Contains("<ns2:Tomador><ns2:RazaoSocial>", Guardado(CNPJ + ".1.A"));
        }
    }
}
