// Stand-in da biblioteca comum do integrador NFS-e (o programa hospedeiro, que não está aqui):
// a interface dos plug-ins, o log, o assinador, o validador e a gravação do XML da prefeitura.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Schema;

namespace nfsecomum {

    public interface IPluginSolucao {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log {
        public static void WriteLine(string linha) {
            File.AppendAllText("nfse.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linha + Environment.NewLine);
        }
    }

    public static class AssinadorXml {
        // Assina cada elemento "tag" (ou o seu filho "tagFilha") pela referência ao seu atributo Id.
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagFilha, ref XmlDocument doc) {
            List<XmlElement> elementos = new List<XmlElement>();
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag)) elementos.Add(elemento);

            foreach (XmlElement elemento in elementos) {
                XmlElement alvo = tagFilha == null ? elemento : elemento[tagFilha];
                if (alvo == null) continue;

                string id = alvo.GetAttribute(atributoId);
                AssinaturaElemento assinatura = new AssinaturaElemento(doc, alvo, id);
                assinatura.SigningKey = certificado.PrivateKey;
                assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                Reference referencia = new Reference("#" + id);
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);
                assinatura.KeyInfo = new KeyInfo();
                assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinatura.ComputeSignature();

                XmlNode destino = tagFilha == null ? elemento.ParentNode : elemento;
                destino.AppendChild(doc.ImportNode(assinatura.GetXml(), true));
            }
        }

        // Id repetido (a substituição usa o número do lote em três elementos): a referência é o elemento assinado.
        private class AssinaturaElemento : SignedXml {
            private readonly XmlElement alvo;
            private readonly string id;

            public AssinaturaElemento(XmlDocument doc, XmlElement alvo, string id) : base(doc) {
                this.alvo = alvo;
                this.id = id;
            }

            public override XmlElement GetIdElement(XmlDocument doc, string idElemento) {
                return idElemento == id ? alvo : base.GetIdElement(doc, idElemento);
            }
        }
    }

    public static class ValidadorXml {
        public static void ValidaXML(string ns, string arquivoXsd, XmlDocument doc) {
            string erros = "";
            doc.Schemas = new XmlSchemaSet();
            doc.Schemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivoXsd));
            doc.Validate((origem, e) => erros += e.Message + Environment.NewLine);
            if (erros != "") throw new XmlSchemaValidationException("XML inválido pelo schema " + arquivoXsd + ":" + Environment.NewLine + erros);
        }
    }

    public static class GravaXmlPrefeitura {
        public static void GravaXmlPrefeituraConsulta(string cnpj, string numero, string xml) {
            Grava(cnpj + "." + numero + ".consulta.xml", xml);
        }

        public static void GravaXmlPrefeituraCancelamento(string cnpj, string numero, string xml) {
            Grava(cnpj + "." + numero + ".cancelamento.xml", xml);
        }

        private static void Grava(string arquivo, string xml) {
            Directory.CreateDirectory("xmlprefeitura");
            File.WriteAllText(Path.Combine("xmlprefeitura", arquivo), xml);
        }
    }
}
