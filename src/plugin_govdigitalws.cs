/*
 * Sends, substitutes and cancels notes on a web service, and answers note queries from local
 * files. Each sending method maps the nfsetipos request onto this service's serializable types,
 * then serializes, signs and schema-validates the XML. It calls the service with a fixed header
 * and rewrites the reply into an XML string returned through the ref parameter. On success the
 * send methods write text files under lotes, named from the provider's CpfCnpj item plus the
 * protocol, the RPS number and series, or the note number, and the query methods only read these
 * back. FormatacaoNumero runs first in each send or cancel, because the converters add the offset
 * it loads to outgoing numbers.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Xml;

using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using nfsecomum;
using nfse_govdigitalws;
using proxy_govdigitalws;

namespace plugins {
    /// <summary>
    /// Instance fields carry values between the steps of one call: the offset loaded by
    /// FormatacaoNumero, the last computed RPS and note numbers, the raw service reply or file
    /// tail, and the note number used to archive that reply. Each public method overwrites them, so
    /// a value left by one call is still visible to the next call made on the same instance.
    /// </summary>
    public class plugin_govdigitalws : nfsecomum.IPluginSolucao {

        /// <summary>
        /// Returned to the host by Versao. VERSAO below is only written to the log at the start of
        /// each operation.
        /// </summary>
        private const string VERSAONOVA = "12";
        private const string VERSAO = "v12 15/06/2023";
        /// <summary>
        /// Target namespace handed to ValidadorXml, together with the local schema file
        /// nfse_govdigitalws.xsd, in every send and cancel path.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Raw reply text of the last service call. It is stored before the ns2 and ns3 prefixes
        /// are stripped, so the copy saved in the lotes files and passed to GravaXmlPrefeitura is
        /// the reply as received. The query methods refill it from the tail of a lotes file.
        /// </summary>
        private string gsXmlPrefeitura = "";
        /// <summary>
        /// Note number passed to GravaXmlPrefeitura. The query methods copy it from the sixth file
        /// line, and cancel takes the raw text of the reply's first Numero. Archiving is skipped
        /// while it is empty.
        /// </summary>
        private string gsNumeroNota = "";

        /// <summary>
        /// Fixed header sent as the first argument of every proxy call, next to the signed body. It
        /// is neither signed nor validated here.
        /// </summary>
        private const string CABECALHO = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                        "<ns2:cabecalho xmlns=\"http://www.w3.org/2000/09/xmldsig#\"" +
                        " xmlns:ns2=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"2.00\">"
                         + "<ns2:versaoDados>2.00</ns2:versaoDados></ns2:cabecalho>";


        /// <summary>
        /// Offset read from the configurator key FormatacaoNumero, or 0 when the key is absent or
        /// not a number. RPS numbers always get it added on the way out. Note numbers get it added
        /// on the way out and subtracted from replies, unless CarregaParamNumeroNotaPrefeitura
        /// returns true for the provider. Example: with offset 1000000, RPS 15 goes out as 1000015,
        /// and a reply note 1000042 is stored as 42.
        /// </summary>
        private long giFormatacaoNumero;
        /// <summary>
        /// Last RPS number computed by ConverteEnviarLoteRpsEnvio, already including the offset.
        /// </summary>
        private long giNumeroRPS;
        /// <summary>
        /// Note number in the program's numbering. The send and cancel paths set it to the reply
        /// number minus the offset. ConverteCancelarNfseEnvio sets it to the request number plus
        /// the offset, and a successful cancel reply then replaces that value.
        /// </summary>
        private long giNumeroNfse;


        /// <summary>
        /// Reports the version string "12" to the host through the ref parameter.
        /// </summary>
        public void Versao(ref string versao) {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Fills in fixed production and homologation addresses. The operations below do not read
        /// these; they use the url argument they receive.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao) {
            producao = "https://govdigital.com.br/ws/SIGLAMUNICIPIO";
            homologacao = "https://homolog.govdigital.com.br/ws/SIGLAMUNICIPIO";
        }

        /// <summary>
        /// Installed as the process-wide ServicePointManager server-certificate callback. It logs
        /// the server certificate's name and accepts the connection only when SslPolicyErrors is
        /// None, so any chain, name or availability error fails the TLS handshake.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends a lot and picks one of two service operations. When the configurator key
        /// opsubstituirnf is non-empty and the serialized lot contains RpsSubstituido, it calls
        /// SubstituirNfse for the value "sim", or answers with a fixed E98 error without calling
        /// the service for any other value. Otherwise it calls RecepcionarLoteRpsSincrono.
        /// Conversion, serialization, signing, validation and the web call sit outside the try
        /// blocks, so their exceptions reach the caller; only reply parsing and file writing are
        /// turned into E98 responses.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta) {

            Log.WriteLine("plugin_govdigitalws BeltaroEnviarLoteRps " + VERSAO);

            // Loads the offset before conversion, because ConverteEnviarLoteRpsEnvio adds
            // giFormatacaoNumero to each RPS number. A failed lookup leaves the offset at 0, so
            // numbers go out unchanged.
            FormatacaoNumero(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, ref giFormatacaoNumero);

            // Conversion reads giFormatacaoNumero, so it must follow the call above. It also
            // leaves giNumeroRPS at the last RPS's adjusted number.
            EnviarLoteRpsEnvio o = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio);

            // Serializes into memory and decodes the bytes as UTF-8, so the XML can be edited as a
            // string before parsing. The 512000 capacity only presizes the buffer; a larger
            // document makes the MemoryStream grow.
            Stream stream = new MemoryStream(512000);
            XmlSerializer ser = new XmlSerializer(typeof(EnviarLoteRpsEnvio));
            ser.Serialize(stream, o);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bty = new byte[stream.Length];
            stream.Read(bty, 0, (int)stream.Length);
            String xml = System.Text.Encoding.UTF8.GetString(bty);
            // A plain substring replace renames the root element for the synchronous operation, in
            // both the opening and closing tags, and would also rename any other text containing
            // that word. It runs before parsing and signing, so the signatures cover the renamed
            // document.
            xml = xml.Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");


            #region Certificado
            // Only logs certificate details. Signing in both branches below is likewise skipped
            // when no certificate is given, and the unsigned document is then validated and sent.
            if (certificado != null) {
                Log.WriteLine("certificado versao: " + certificado.Version);
                Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());
            }
            #endregion

            // Per-provider configurator value that enables the substitution operation. The
            // comparison is exact and case-sensitive. Example: "sim" with an RPS carrying
            // RpsSubstituido takes the SubstituirNfse branch; "SIM" or "nao" with the same RPS
            // returns the E98 parameter error; an empty value sends normally. The RpsSubstituido
            // check is a substring test on the serialized text.
            String opsubstituirnf = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "opsubstituirnf");
            if (!opsubstituirnf.Equals("") && xml.Contains("RpsSubstituido")) {
                if (opsubstituirnf.Equals("sim")) {
                    Log.WriteLine("OPERAÇÃO SubstituirNfseEnvio!");
                    // Builds the substitution request. It reads the substituted note number from
                    // the lotes file of the substituted RPS, so that RPS must already have been
                    // sent successfully through this plugin. A missing file makes
                    // File.ReadAllLines throw here, outside the try, and the exception reaches the
                    // caller.
                    SubstituirNfseEnvio substituicao = ConverteSubstituirNfse(envio.EnviarLoteRpsEnvio);
                    // Same in-memory serialization as above. The result replaces xml entirely, so
                    // the root renaming done earlier does not carry over into this request.
                    Stream stream1 = new MemoryStream(512000);
                    XmlSerializer ser1 = new XmlSerializer(typeof(SubstituirNfseEnvio));
                    ser1.Serialize(stream1, substituicao);
                    stream1.Seek(0, SeekOrigin.Begin);
                    byte[] bty1 = new byte[stream1.Length];
                    stream1.Read(bty1, 0, (int)stream1.Length);
                    xml = System.Text.Encoding.UTF8.GetString(bty1);


                    Log.WriteLine("ENVIO SUBSTITUIÇÃO convertido\r\n" + xml);


                    XmlDocument doc1 = new XmlDocument();
                    doc1.LoadXml(xml);
                    // Signs the cancellation part, then the replacement RPS, then the enclosing
                    // SubstituicaoNfse. Both inner elements sit inside SubstituicaoNfse, so
                    // whatever the first two calls add is already in place when the outer element
                    // is signed.
                    if (certificado != null) {
                        AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref doc1);
                        AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref doc1);
                        AssinadorXml.AssinaXML(certificado, "SubstituicaoNfse", "Id", null, ref doc1);
                    }
                    // From here xml is the signed text, which is logged and sent as is; validation
                    // below works on doc.
                    xml = doc1.OuterXml;
                    Log.WriteLine("ENVIO assinado\r\n" + xml);

                    // Validates the signed document, not the unsigned serialized text, against
                    // nfse_govdigitalws.xsd.
                    ValidadorXml.ValidaXML(NAMESPACE, "nfse_govdigitalws.xsd", doc1);
                    Log.WriteLine("VALIDOU O XML");

                    string retWS = "";

                    // Creates one proxy per call, pointed at the caller's url. The
                    // ServicePointManager lines set static options for the whole process, so they
                    // also apply to other HTTP traffic of the host: no 100-continue round trip
                    // before the body, the logging certificate check above, and TLS 1.0, 1.1 or
                    // 1.2.
                    NfseServiceImplPctuService ws = new NfseServiceImplPctuService();
                    ws.Url = url;
                    ServicePointManager.Expect100Continue = false;
                    ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    // The client certificate is attached only when the URL begins with lowercase
                    // "https"; an http or "HTTPS" URL is called without it.
                    if (url.StartsWith("https")) {
                        ws.ClientCertificates.Add(certificado);
                    }
                    // Synchronous call returning the raw reply XML as a string. A transport or
                    // SOAP failure throws here, before the try, and reaches the caller.
                    retWS = ws.SubstituirNfse(CABECALHO, xml);
                    Log.WriteLine("RESPOSTA\r\n" + retWS);

                    // Keeps the unmodified reply for the lotes files before the prefix is stripped
                    // below.
                    gsXmlPrefeitura = retWS;

                    XmlDocument retDoc = new XmlDocument();
                    XmlNodeList xlCompNfse;

                    // Accumulates one rebuilt fragment per service message, and stays empty when
                    // the reply carries none.
                    String mensagemRetorno = "";
                    try {
                        // Removes the ns2 prefix, because the single-argument GetElementsByTagName
                        // matches the qualified name. Without this, "ns2:CompNfse" would not match
                        // "CompNfse". The xmlns:ns2 declaration itself stays in the text.
                        retWS = retWS.Replace("ns2:", "");
                        retDoc.LoadXml(retWS);
                        // Any CompNfse in the reply means the note was issued. If the reply used a
                        // prefix other than ns2 for it, the lookup finds nothing and the error
                        // branch runs.
                        xlCompNfse = retDoc.GetElementsByTagName("CompNfse");
                        if (xlCompNfse != null) {
                            if (xlCompNfse.Count > 0) {
                                Log.WriteLine("Nota efetivada");

                                XmlNodeList xlCodigoVerificacao, xlInfNfse;
                                xlCodigoVerificacao = retDoc.GetElementsByTagName("CodigoVerificacao", "*");
                                xlInfNfse = retDoc.GetElementsByTagName("InfNfse", "*");

                                if (!Directory.Exists("lotes")) Directory.CreateDirectory("lotes");

                                // Keeps the reply number as is when
                                // CarregaParamNumeroNotaPrefeitura is true for the provider;
                                // otherwise the offset is subtracted. With offset 1000000, a reply
                                // number 1000042 is stored as 42. Int64.Parse throws on
                                // non-numeric text, and the catch turns that into E98.
                                if (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item))
                                    giNumeroNfse = Int64.Parse(xlInfNfse[1].FirstChild.InnerText);
                                else
                                    giNumeroNfse = Int64.Parse(xlInfNfse[1].FirstChild.InnerText) - giFormatacaoNumero;

                                // One timestamp is written to both files so they agree. The query
                                // methods return it as the note's DataEmissao.
                                DateTime nowDate = DateTime.Now;

                                String sNomeCompletoArquivoRetorno = "";

                                // RPS-keyed file name: the provider CpfCnpj item, the RPS number
                                // passed through Int64.Parse so leading zeros are dropped, and the
                                // series. For example, RPS "0015" series "A" gives CPFCNPJ.15.A.
                                // BeltaroConsultarNfseRps and BuscaNfCancelar open this same name.
                                sNomeCompletoArquivoRetorno = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." +
                                                              Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero) + "." +
                                                              envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;

                                // Line layout read back by the query methods: RPS number, series,
                                // type, RPS emission date, save time, note number, verification
                                // code, a substituted-note line, then the raw reply. The dates
                                // carry no time-zone offset. StreamWriter writes UTF-8 and
                                // replaces any existing file of the same name.
                                StreamWriter arquivo = new StreamWriter("lotes\\" + sNomeCompletoArquivoRetorno);
                                arquivo.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                                arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                                arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                                arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                                arquivo.WriteLine(nowDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                                arquivo.WriteLine(giNumeroNfse);
                                arquivo.WriteLine(xlCodigoVerificacao[1].InnerText);
                                arquivo.WriteLine(xlInfNfse[0].FirstChild.InnerText);
                                arquivo.WriteLine(gsXmlPrefeitura);
                                arquivo.Close();

                                // Second copy keyed by the stored note number, for example
                                // CPFCNPJ.42, which BeltaroConsultarNfse opens for a note-number
                                // query.
                                sNomeCompletoArquivoRetorno = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + giNumeroNfse.ToString();

                                arquivo = new StreamWriter("lotes\\" + sNomeCompletoArquivoRetorno);

                                arquivo.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                                arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                                arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                                arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                                arquivo.WriteLine(nowDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                                arquivo.WriteLine(giNumeroNfse);
                                arquivo.WriteLine(xlCodigoVerificacao[1].InnerText);
                                arquivo.WriteLine(xlInfNfse[0].FirstChild.InnerText);
                                arquivo.WriteLine(gsXmlPrefeitura);
                                arquivo.Close();

                                // NumeroLote carries the stored note number. Protocolo is the RPS
                                // number and series joined by a dot, for example 15.A, so
                                // BeltaroConsultarLoteRps with that protocol opens the RPS-keyed
                                // file CPFCNPJ.15.A written above. DataRecebimento repeats the RPS
                                // emission date rather than a reception time.
                                resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                       "<NumeroLote>" + giNumeroNfse + "</NumeroLote>" +
                                       "<DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento>" +
                                       "<Protocolo>" + Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero) + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "</Protocolo></EnviarLoteRpsResposta>";


                            }
                            else {
                                // No CompNfse. Each MensagemRetorno, in any namespace, is rebuilt
                                // from its direct children Codigo, Mensagem and Correcao, matched
                                // by local name; other children are ignored. If the reply has no
                                // messages at all, the response holds an empty
                                // ListaMensagemRetorno.
                                Log.WriteLine("Nota não efetivada");
                                XmlNodeList lxMensagemRetorno;
                                lxMensagemRetorno = retDoc.GetElementsByTagName("MensagemRetorno", "*");
                                if (lxMensagemRetorno != null) {
                                    if (lxMensagemRetorno.Count > 0) {
                                        for (int im = 0; im < lxMensagemRetorno.Count; im++) {
                                            XmlNode xn1 = lxMensagemRetorno[im];
                                            Log.WriteLine("erro: " + xn1.InnerText);

                                            String codigo = "";
                                            String mensagem = "";
                                            String correcao = "";

                                            foreach (XmlNode xe in xn1.ChildNodes) {
                                                if (xe.LocalName.Equals("Codigo"))
                                                    codigo = xe.InnerText;
                                                else if (xe.LocalName.Equals("Mensagem"))
                                                    mensagem = xe.InnerText;
                                                else if (xe.LocalName.Equals("Correcao"))
                                                    correcao = xe.InnerText;
                                            }
                                            // Correcao is emitted only when it has non-blank text.
                                            // Codigo and Mensagem are always emitted, empty when
                                            // the reply lacked them. Example: a message with only
                                            // Codigo E1 becomes a fragment with Codigo E1 and an
                                            // empty Mensagem element.
                                            mensagemRetorno = mensagemRetorno + "<MensagemRetorno>" +
                                                                                "<Codigo>" + codigo + "</Codigo>" +
                                                                                "<Mensagem>" + mensagem + "</Mensagem>" +
                                                                                (correcao.Trim().Length > 0 ? "<Correcao>" + correcao + "</Correcao>" : "") +
                                                                                "</MensagemRetorno>";
                                        }
                                    }

                                }

                                resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                           "<ListaMensagemRetorno>" + mensagemRetorno + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";

                            }
                        }

                    }
                    catch (Exception exc) {
                        // Any parse, index or file error ends up here. The reply, with ns2
                        // prefixes already removed if that step ran, is embedded in Correcao with
                        // its angle brackets replaced by hyphens, so it stays plain text inside
                        // the response XML.
                        Log.WriteLine("ERRO: " + exc.ToString());
                        resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>Erro de execção na respota do envio do lote</Mensagem>" +
                               "<Correcao>" + retWS.Replace("<", "-").Replace(">", "-") + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                    }
                }
                else {
                    // Nothing is sent and no file is written on this path, and gsXmlPrefeitura
                    // keeps whatever value it held before.
                    Log.WriteLine("OPERAÇÃO DE SUBSTITUIÇÃO COM PARAMETRO NO CONFIGURADOR INVÁLIDO. CASO USE A OPERAÇÃO, COLOCAR VALOR: sim ");
                    resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>Operação de substituição com parâmetro opsubstituirnf inválido no Configurador</Mensagem>" +
                               "<Correcao>Caso use a operação, colocar valor: sim</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
            else {

                // Normal path. The renamed lot goes to RecepcionarLoteRpsSincrono, the same
                // operation BeltaroEnviarLoteRpsSincrono uses, but here the first signature is
                // placed on InfDeclaracaoPrestacaoServico rather than on Rps.
                Log.WriteLine("ENVIO convertido\r\n" + xml);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);


                if (certificado != null) {
                    // Signs the RPS declaration before the LoteRps that contains it, so the lot
                    // signature is computed after the RPS signing step has run.
                    AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref doc);
                    AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref doc);
                }
                xml = doc.OuterXml;

                Log.WriteLine("ENVIO assinado\r\n" + xml);

                ValidadorXml.ValidaXML(NAMESPACE, "nfse_govdigitalws.xsd", doc);

                NfseServiceImplPctuService ws = new NfseServiceImplPctuService();
                ws.Url = url;
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;


                if (url.StartsWith("https")) {
                    ws.ClientCertificates.Add(certificado);
                }
                // The reply arrives as a string. Transport or SOAP failures throw here, outside
                // the try below.
                string retWS = ws.RecepcionarLoteRpsSincrono(CABECALHO, xml);

                Log.WriteLine("RESPOSTA\r\n" + retWS);

                // Kept before the prefixes are stripped, so the lotes files and the archive hold
                // the reply exactly as received.
                gsXmlPrefeitura = retWS;

                XmlDocument retDoc = new XmlDocument();
                XmlNodeList xlProtocolo, xlCompNfse;

                String mensagemRetorno = "";
                try {
                    // Strips the ns2 and ns3 prefixes, so CompNfse and Protocolo can be found by
                    // bare name with the single-argument lookup.
                    retWS = retWS.Replace("ns2:", "");
                    retWS = retWS.Replace("ns3:", "");
                    retDoc.LoadXml(retWS);
                    xlProtocolo = retDoc.GetElementsByTagName("Protocolo");
                    xlCompNfse = retDoc.GetElementsByTagName("CompNfse");

                    // Issued when the reply holds at least one CompNfse. Protocolo is read only on
                    // this path and must be present; otherwise reading its text throws into the
                    // E98 catch.
                    if (xlCompNfse != null && xlCompNfse.Count > 0) {

                        Log.WriteLine("Nota efetivada");
                        XmlNodeList xlNumeroNfse, xlCodigoVerificacao;
                        // Numero is searched at any depth in document order, and element 0 is
                        // taken as the note number, so the reply must carry the note's Numero
                        // before any other Numero element. CodigoVerificacao likewise uses its
                        // first match.
                        xlCodigoVerificacao = retDoc.GetElementsByTagName("CodigoVerificacao", "*");
                        xlNumeroNfse = retDoc.GetElementsByTagName("Numero", "*");

                        if (!Directory.Exists("lotes")) Directory.CreateDirectory("lotes");

                        // Same offset rule as in the substitution path, applied here to the first
                        // Numero.
                        if (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item))
                            giNumeroNfse = Int64.Parse(xlNumeroNfse[0].InnerText);
                        else
                            giNumeroNfse = Int64.Parse(xlNumeroNfse[0].InnerText) - giFormatacaoNumero;


                        // Three files get identical content: one keyed by protocol for
                        // BeltaroConsultarLoteRps, one by RPS number and series for
                        // BeltaroConsultarNfseRps and BuscaNfCancelar, and one by note number for
                        // BeltaroConsultarNfse. Example with protocol 777, RPS 15 series A and
                        // stored note 42: CPFCNPJ.777, CPFCNPJ.15.A and CPFCNPJ.42.
                        String sNomeCompletoArquivoRetorno = "";

                        //// GRAVA LOTE + PROTOCOLO = LOTE - PARA APENAS CONSULTA
                        sNomeCompletoArquivoRetorno = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." +
                                                      xlProtocolo[0].InnerText;

                        DateTime nowDate = DateTime.Now;

                        StreamWriter arquivo = new StreamWriter("lotes\\" + sNomeCompletoArquivoRetorno);
                        arquivo.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                        arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                        arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                        arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                        arquivo.WriteLine(nowDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                        arquivo.WriteLine(giNumeroNfse);
                        arquivo.WriteLine(xlCodigoVerificacao[0].InnerText);
                        arquivo.WriteLine(gsXmlPrefeitura);
                        arquivo.Close();

                        sNomeCompletoArquivoRetorno = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." +
                                                      Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero) + "." +
                                                      envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;

                        arquivo = new StreamWriter("lotes\\" + sNomeCompletoArquivoRetorno);

                        arquivo.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                        arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                        arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                        arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                        arquivo.WriteLine(nowDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                        arquivo.WriteLine(giNumeroNfse);
                        arquivo.WriteLine(xlCodigoVerificacao[0].InnerText);
                        arquivo.WriteLine(gsXmlPrefeitura);
                        arquivo.Close();

                        // Note-keyed copy. A later send that yields the same stored note number
                        // overwrites it.
                        sNomeCompletoArquivoRetorno = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + giNumeroNfse.ToString();

                        arquivo = new StreamWriter("lotes\\" + sNomeCompletoArquivoRetorno);

                        arquivo.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                        arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                        arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                        arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                        arquivo.WriteLine(nowDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                        arquivo.WriteLine(giNumeroNfse);
                        arquivo.WriteLine(xlCodigoVerificacao[0].InnerText);
                        arquivo.WriteLine(gsXmlPrefeitura);
                        arquivo.Close();

                        // Protocolo is the service's own protocol, matching the CPFCNPJ.protocol
                        // file for a later lot query. NumeroLote again carries the stored note
                        // number.
                        resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                   "<NumeroLote>" + giNumeroNfse + "</NumeroLote>" +
                                   "<DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento>" +
                                   "<Protocolo>" + xlProtocolo[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";
                    }
                    else {
                        // Error branch, with the same message rebuilding as the substitution path.
                        // A reply with neither CompNfse nor MensagemRetorno yields an empty
                        // ListaMensagemRetorno.
                        Log.WriteLine("Nota não efetivada");
                        XmlNodeList lxMensagemRetorno;
                        lxMensagemRetorno = retDoc.GetElementsByTagName("MensagemRetorno", "*");
                        if (lxMensagemRetorno != null) {
                            if (lxMensagemRetorno.Count > 0) {
                                for (int im = 0; im < lxMensagemRetorno.Count; im++) {
                                    XmlNode xn1 = lxMensagemRetorno[im];
                                    Log.WriteLine("erro: " + xn1.InnerText);

                                    String codigo = "";
                                    String mensagem = "";
                                    String correcao = "";

                                    foreach (XmlNode xe in xn1.ChildNodes) {
                                        if (xe.LocalName.Equals("Codigo"))
                                            codigo = xe.InnerText;
                                        else if (xe.LocalName.Equals("Mensagem"))
                                            mensagem = xe.InnerText;
                                        else if (xe.LocalName.Equals("Correcao"))
                                            correcao = xe.InnerText;
                                    }
                                    mensagemRetorno = mensagemRetorno + "<MensagemRetorno>" +
                                                                        "<Codigo>" + codigo + "</Codigo>" +
                                                                        "<Mensagem>" + mensagem + "</Mensagem>" +
                                                                        (correcao.Trim().Length > 0 ? "<Correcao>" + correcao + "</Correcao>" : "") +
                                                                        "</MensagemRetorno>";
                                }
                            }

                        }

                        resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                   "<ListaMensagemRetorno>" + mensagemRetorno + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";

                    }

                }
                catch (Exception exc) {
                    // Catches only reply parsing and file errors. retWS has ns2 and ns3 removed if
                    // those replaces ran, and its angle brackets become hyphens inside Correcao.
                    Log.WriteLine("ERRO: " + exc.ToString());
                    resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                           "<ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>Erro de execção na respota do envio do lote. Favor verificar os logs</Mensagem>" +
                           "<Correcao>" + retWS.Replace("<", "-").Replace(">", "-") + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
        }


        /// <summary>
        /// Sends a lot through RecepcionarLoteRpsSincrono with no substitution branch. It follows
        /// the normal path of BeltaroEnviarLoteRps and writes the same three lotes files and the
        /// same success response. The differences are that Rps is signed with
        /// InfDeclaracaoPrestacaoServico as the extra argument, and that the catch points to the
        /// log instead of echoing the reply.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta) {

            Log.WriteLine("plugin_govdigitalws BeltaroEnviarLoteRpsSincrono " + VERSAO);

            FormatacaoNumero(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, ref giFormatacaoNumero);

            EnviarLoteRpsEnvio o = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio);

            Stream stream = new MemoryStream(512000);
            XmlSerializer ser = new XmlSerializer(typeof(EnviarLoteRpsEnvio));
            ser.Serialize(stream, o);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bty = new byte[stream.Length];
            stream.Read(bty, 0, (int)stream.Length);
            // Decoding and root renaming happen in one expression, and the renamed text is what
            // gets parsed, signed and sent.
            String xml = System.Text.Encoding.UTF8.GetString(bty).Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");

            Log.WriteLine("ENVIO convertido\r\n" + xml);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);


            if (certificado != null) {
                Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());

                // Signs Rps, passing InfDeclaracaoPrestacaoServico as the extra argument, then
                // LoteRps, only when a certificate was given. Without one, the unsigned document
                // is validated and sent.
                AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref doc);
                AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref doc);
            }
            xml = doc.OuterXml;

            Log.WriteLine("ENVIO assinado\r\n" + xml);

            ValidadorXml.ValidaXML(NAMESPACE, "nfse_govdigitalws.xsd", doc);

            NfseServiceImplPctuService ws = new NfseServiceImplPctuService();
            ws.Url = url;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;


            if (url.StartsWith("https")) {
                ws.ClientCertificates.Add(certificado);
            }
            string retWS = ws.RecepcionarLoteRpsSincrono(CABECALHO, xml);

            Log.WriteLine("RESPOSTA\r\n" + retWS);

            gsXmlPrefeitura = retWS;

            XmlDocument retDoc = new XmlDocument();
            XmlNodeList xlProtocolo, xlCompNfse;
            String mensagemRetorno = "";
            try {
                retWS = retWS.Replace("ns2:", "");
                retWS = retWS.Replace("ns3:", "");
                retDoc.LoadXml(retWS);

                xlProtocolo = retDoc.GetElementsByTagName("Protocolo");
                xlCompNfse = retDoc.GetElementsByTagName("CompNfse");

                if (xlCompNfse != null && xlCompNfse.Count > 0) {

                    XmlNodeList xlCodigoVerificacao, xlNumeroNfse;
                    xlCodigoVerificacao = retDoc.GetElementsByTagName("CodigoVerificacao", "*");
                    // The verification code is read and logged before the note number. With no
                    // CodigoVerificacao element, reading its text throws and the catch answers E98
                    // before any file is written.
                    Log.WriteLine("Nota efetivada - código verificação = " + xlCodigoVerificacao[0].InnerText);
                    xlNumeroNfse = retDoc.GetElementsByTagName("Numero", "*");

                    if (!Directory.Exists("lotes")) Directory.CreateDirectory("lotes");

                    // Same conversion of the reply number. When the provider keeps the service's
                    // numbers, the file name and NumeroLote carry the parsed value, so a reply
                    // "00042" is stored as 42.
                    if (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item))
                        giNumeroNfse = Int64.Parse(xlNumeroNfse[0].InnerText);
                    else
                        giNumeroNfse = Int64.Parse(xlNumeroNfse[0].InnerText) - giFormatacaoNumero;

                    String sNomeCompletoArquivoRetorno = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + xlProtocolo[0].InnerText;
                    DateTime nowDate = DateTime.Now;

                    StreamWriter arquivo = new StreamWriter("lotes\\" + sNomeCompletoArquivoRetorno);
                    arquivo.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                    arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                    arquivo.WriteLine(nowDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                    arquivo.WriteLine(giNumeroNfse);
                    arquivo.WriteLine(xlCodigoVerificacao[0].InnerText);
                    arquivo.WriteLine(gsXmlPrefeitura);
                    arquivo.Close();

                    sNomeCompletoArquivoRetorno = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." +
                                                  Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero) + "." +
                                                  envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;

                    arquivo = new StreamWriter("lotes\\" + sNomeCompletoArquivoRetorno);
                    arquivo.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                    arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                    arquivo.WriteLine(nowDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                    arquivo.WriteLine(giNumeroNfse);
                    arquivo.WriteLine(xlCodigoVerificacao[0].InnerText);
                    arquivo.WriteLine(gsXmlPrefeitura);
                    arquivo.Close();

                    sNomeCompletoArquivoRetorno = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + giNumeroNfse.ToString();

                    arquivo = new StreamWriter("lotes\\" + sNomeCompletoArquivoRetorno);
                    arquivo.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                    arquivo.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                    arquivo.WriteLine(nowDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                    arquivo.WriteLine(giNumeroNfse);
                    arquivo.WriteLine(xlCodigoVerificacao[0].InnerText);
                    arquivo.WriteLine(gsXmlPrefeitura);
                    arquivo.Close();

                    // Protocolo is the service protocol, so a later lot query must pass exactly
                    // that text to find CPFCNPJ.protocol.
                    resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<NumeroLote>" + giNumeroNfse + "</NumeroLote>" +
                               "<DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento>" +
                               "<Protocolo>" + xlProtocolo[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";
                }
                else {
                    XmlNodeList lxMensagemRetorno;
                    lxMensagemRetorno = retDoc.GetElementsByTagName("MensagemRetorno", "*");
                    // Logs how many MensagemRetorno entries came back and the first one's text
                    // before the list is rebuilt.
                    Log.WriteLine("Lista erros : " + lxMensagemRetorno.Count + "|" + (lxMensagemRetorno.Count > 0 ? lxMensagemRetorno[0].InnerText : ""));
                    if (lxMensagemRetorno != null && lxMensagemRetorno.Count > 0) {
                        for (int im = 0; im < lxMensagemRetorno.Count; im++) {
                            XmlNode xn1 = lxMensagemRetorno[im];
                            Log.WriteLine("erro: " + xn1.InnerText);

                            String codigo = "";
                            String mensagem = "";
                            String correcao = "";

                            foreach (XmlNode xe in xn1.ChildNodes) {
                                if (xe.LocalName.Equals("Codigo"))
                                    codigo = xe.InnerText;
                                else if (xe.LocalName.Equals("Mensagem"))
                                    mensagem = xe.InnerText;
                                else if (xe.LocalName.Equals("Correcao"))
                                    correcao = xe.InnerText;
                            }
                            mensagemRetorno = mensagemRetorno + "<MensagemRetorno>" +
                                                                "<Codigo>" + codigo + "</Codigo>" +
                                                                "<Mensagem>" + mensagem + "</Mensagem>" +
                                                                (correcao.Trim().Length > 0 ? "<Correcao>" + correcao + "</Correcao>" : "") +
                                                                "</MensagemRetorno>";
                        }
                    }
                    // Wraps the rebuilt messages. With no messages the ListaMensagemRetorno
                    // element is still present, but empty.
                    resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<ListaMensagemRetorno>" + mensagemRetorno + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
            catch (Exception exc) {
                Log.WriteLine("ERRO: " + exc.ToString());
                // This catch does not echo the reply; the raw text exists only in the log line
                // written right after the call.
                resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                           "<ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>Erro de execção na respota do envio do lote</Mensagem>" +
                           "<Correcao>Verificar o log para identificação do retorno da prefeitura</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
        }



        /// <summary>
        /// Answers a lot query from the file lotes\CPFCNPJ.protocol without contacting the service.
        /// A missing file makes StreamReader throw to the caller. The response reports a fixed
        /// Situacao 4 and one note built from the file lines.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta) {

            Log.WriteLine("plugin_govdigitalws BeltaroConsultarLoteRps " + VERSAO);

            // The protocol is used verbatim. A service protocol opens the file written under it,
            // and a protocol returned by the substitution path, such as 15.A, opens the RPS-keyed
            // file CPFCNPJ.15.A.
            String sNomeCompletoArquivo = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;
            StreamReader arquivo = new StreamReader("lotes\\" + sNomeCompletoArquivo);

            // Reads the eight fixed lines in the order the send methods wrote them. The local
            // gsNumeroNota shadows the field of the same name, which is set only through
            // this.gsNumeroNota below.
            String giNumeroRpsConsulta = arquivo.ReadLine();
            String giSerieRps = arquivo.ReadLine();
            String giTipoRps = arquivo.ReadLine();
            String gsDataRps = arquivo.ReadLine();
            String gsDataConsulta = arquivo.ReadLine();
            String gsNumeroNota = arquivo.ReadLine();
            String gsCodVerificacao = arquivo.ReadLine();
            String gsNfseSubstituida = arquivo.ReadLine();

            try {
                gsXmlPrefeitura = arquivo.ReadToEnd();
                this.gsNumeroNota = gsNumeroNota;
            }
            catch {
            }

            String stg_NfseSubstituida = "";
            if (!gsNfseSubstituida.StartsWith("<")) {
                stg_NfseSubstituida = "<NfseSubstituida>" + gsNfseSubstituida + "</NfseSubstituida>";
            }
            else
                gsXmlPrefeitura = gsNfseSubstituida + Environment.NewLine + gsXmlPrefeitura;
            arquivo.Close();

            // Built by concatenating file text. Numero is the stored note number, DataEmissao is
            // the save time, and Competencia reuses the RPS emission date. Status 0 and Situacao 4
            // are fixed values.
            resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                "<Situacao>4</Situacao>" +
                "<ListaNfse><CompNfse>" +
                    "<Nfse>" +
                        "<InfNfse>" +
                           "<Numero>" + gsNumeroNota + "</Numero>" +
                           "<CodigoVerificacao>" + gsCodVerificacao + "</CodigoVerificacao>" +
                            "<DataEmissao>" + gsDataConsulta + "</DataEmissao>" +
                            stg_NfseSubstituida +
                           "<DeclaracaoPrestacaoServico>" +
                              "<InfDeclaracaoPrestacaoServico>" +
                                 "<Rps>" +
                                       "<IdentificacaoRps>" +
                                            "<Numero>" + giNumeroRpsConsulta + "</Numero>" +
                                            "<Serie>" + giSerieRps + "</Serie>" +
                                            "<Tipo>" + giTipoRps + "</Tipo>" +
                             "</IdentificacaoRps>" +
                             "<DataEmissao>" + gsDataRps + "</DataEmissao>" +
                            " <Status>0</Status>" +
                            "</Rps>" +
                             "<Competencia>" + gsDataRps + "</Competencia> " +
                              "</InfDeclaracaoPrestacaoServico>" +
                             "</DeclaracaoPrestacaoServico>" +
                            "</InfNfse>" +
                             "</Nfse>" +
                              "</CompNfse></ListaNfse></ConsultarLoteRpsResposta>";

            if (this.gsNumeroNota != "") {
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, this.gsNumeroNota, gsXmlPrefeitura);
            }
        }



        /// <summary>
        /// Answers an RPS query from the RPS-keyed lotes file, with the same reading and response
        /// building as the lot query and no service call.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta) {

            Log.WriteLine("plugin_govdigitalws BeltaroConsultarNfseRps " + VERSAO);
            // Number and series are used as received, while the send methods wrote the number
            // through Int64.Parse. The lookup therefore matches only when the request number has
            // no leading zeros: RPS 15 series A finds CPFCNPJ.15.A.
            String sNomeCompletoArquivo = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." +
                                             envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero + "." +
                                             envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            StreamReader arquivo = new StreamReader("lotes\\" + sNomeCompletoArquivo);

            String giNumeroRpsConsulta = arquivo.ReadLine();
            String giSerieRps = arquivo.ReadLine();
            String giTipoRps = arquivo.ReadLine();
            String gsDataRps = arquivo.ReadLine();
            String gsDataConsulta = arquivo.ReadLine();
            String gsNumeroNota = arquivo.ReadLine();
            String gsCodVerificacao = arquivo.ReadLine();
            String gsNfseSubstituida = arquivo.ReadLine();

            try {
                gsXmlPrefeitura = arquivo.ReadToEnd();
                this.gsNumeroNota = gsNumeroNota;
            }
            catch {
            }

            String stg_NfseSubstituida = "";
            if (!gsNfseSubstituida.StartsWith("<")) {
                stg_NfseSubstituida = "<NfseSubstituida>" + gsNfseSubstituida + "</NfseSubstituida>";
            }
            else
                gsXmlPrefeitura = gsNfseSubstituida + Environment.NewLine + gsXmlPrefeitura;
            arquivo.Close();


            resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<CompNfse>" +
                            "<Nfse>" +
                                "<InfNfse>" +
                                    "<Numero>" + gsNumeroNota + "</Numero>" +
                                    "<CodigoVerificacao>" + gsCodVerificacao + "</CodigoVerificacao>" +
                                    "<DataEmissao>" + gsDataConsulta + "</DataEmissao>" +
                                    stg_NfseSubstituida +
                                    "<DeclaracaoPrestacaoServico>" +
                                        "<InfDeclaracaoPrestacaoServico>" +
                                            "<Rps>" +
                                                "<IdentificacaoRps>" +
                                                    "<Numero>" + giNumeroRpsConsulta + "</Numero>" +
                                                    "<Serie>" + giSerieRps + "</Serie>" +
                                                    "<Tipo>" + giTipoRps + "</Tipo>" +
                                                 "</IdentificacaoRps>" +
                                                 "<DataEmissao>" + gsDataRps + "</DataEmissao>" +
                                                 " <Status>0</Status>" +
                                            "</Rps>" +
                                            "<Competencia>" + gsDataRps + "</Competencia> " +
                                        "</InfDeclaracaoPrestacaoServico>" +
                                    "</DeclaracaoPrestacaoServico>" +
                                "</InfNfse>" +
                            "</Nfse>" +
                        "</CompNfse>" +
                    "</ConsultarNfseRpsResposta>";


            if (this.gsNumeroNota != "") {
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, this.gsNumeroNota, gsXmlPrefeitura);
            }
        }



        /// <summary>
        /// Answers a note-number query from the note-keyed lotes file. Only NumeroNfseInicial of
        /// the range is read, so a single note is returned whatever the end of the range.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta) {

            Log.WriteLine("plugin_govdigitalws BeltaroConsultarNfse " + VERSAO);

            // A number longer than 11 characters after trimming loses its first four characters
            // before parsing. Example: 999900000042 (12 characters) becomes 00000042, parsed to
            // 42, which opens CPFCNPJ.42. Int32.Parse drops leading zeros to match names written
            // from giNumeroNfse, and throws for non-numeric text or values above Int32.MaxValue.
            String giNumeroNota = envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Trim().Length > 11 ?
                                     envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Substring(4) : envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
            String sNomeCompletoArquivo = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "." + Int32.Parse(giNumeroNota);
            StreamReader arquivo = new StreamReader("lotes\\" + sNomeCompletoArquivo);

            String giNumeroRpsConsulta = arquivo.ReadLine();
            String giSerieRps = arquivo.ReadLine();
            String giTipoRps = arquivo.ReadLine();
            String gsDataRps = arquivo.ReadLine();
            String gsDataConsulta = arquivo.ReadLine();
            String gsNumeroNota = arquivo.ReadLine();
            String gsCodVerificacao = arquivo.ReadLine();
            String gsNfseSubstituida = arquivo.ReadLine();

            try {
                gsXmlPrefeitura = arquivo.ReadToEnd();
                this.gsNumeroNota = gsNumeroNota;
            }
            catch {
            }

            String stg_NfseSubstituida = "";
            if (!gsNfseSubstituida.StartsWith("<")) {
                stg_NfseSubstituida = "<NfseSubstituida>" + gsNfseSubstituida + "</NfseSubstituida>";
            }
            else
                gsXmlPrefeitura = gsNfseSubstituida + Environment.NewLine + gsXmlPrefeitura;
            arquivo.Close();

            resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                            "<ListaNfse>" +
                               "<CompNfse>" +
                                    "<Nfse>" +
                                        "<InfNfse>" +
                                            "<Numero>" + gsNumeroNota + "</Numero>" +
                                            "<CodigoVerificacao>" + gsCodVerificacao + "</CodigoVerificacao>" +
                                            "<DataEmissao>" + gsDataConsulta + "</DataEmissao>" +
                                            stg_NfseSubstituida +
                                            "<DeclaracaoPrestacaoServico>" +
                                                "<InfDeclaracaoPrestacaoServico>" +
                                                    "<Rps>" +
                                                        "<IdentificacaoRps>" +
                                                            "<Numero>" + giNumeroRpsConsulta + "</Numero>" +
                                                            "<Serie>" + giSerieRps + "</Serie>" +
                                                            "<Tipo>" + giTipoRps + "</Tipo>" +
                                                        "</IdentificacaoRps>" +
                                                        "<DataEmissao>" + gsDataRps + "</DataEmissao>" +
                                                        " <Status>0</Status>" +
                                                    "</Rps>" +
                                                "<Competencia>" + gsDataRps + "</Competencia> " +
                                                "</InfDeclaracaoPrestacaoServico>" +
                                            "</DeclaracaoPrestacaoServico>" +
                                        "</InfNfse>" +
                                "</Nfse>" +
                               "</CompNfse>" +
                              "</ListaNfse>" +
                         "</ConsultarNfseFaixaResposta>";

            if (this.gsNumeroNota != "") {
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, this.gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Cancels a note. It converts, signs and validates the request, calls CancelarNfse, and
        /// answers either with the reply's error list or with a confirmation rebuilt from reply
        /// elements. No lotes file is read or written; the reply is archived through
        /// GravaXmlPrefeituraCancelamento. Nothing here is wrapped in try, so parse errors and
        /// missing-element errors reach the caller.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta) {
            Log.WriteLine("plugin_govdigitalws BeltaroCancelarNfse " + VERSAO);
            // The offset must be loaded before ConverteCancelarNfseEnvio, which adds it to the
            // note number when CarregaParamNumeroNotaPrefeitura is false.
            FormatacaoNumero(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, ref giFormatacaoNumero);


            CancelarNfseEnvio c = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);
            Stream stream = new MemoryStream(512000);
            XmlSerializer ser = new XmlSerializer(typeof(CancelarNfseEnvio));
            ser.Serialize(stream, c);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bty = new byte[stream.Length];
            stream.Read(bty, 0, (int)stream.Length);
            String xml = System.Text.Encoding.UTF8.GetString(bty);
            // Rewrites the text calcelamento to cancelamento throughout the serialized XML before
            // it is parsed, so the signed, validated and sent document all carry the rewritten
            // spelling.
            xml = xml.Replace("calcelamento", "cancelamento");

            Log.WriteLine("ENVIO convertido\r\n" + xml);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            // Only InfPedidoCancelamento is signed. Without a certificate, xml keeps the
            // serialized text, and validation below still runs on the parsed document.
            if (certificado != null) {
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref doc);
                xml = doc.OuterXml;
            }

            Log.WriteLine("ENVIO assinado\r\n" + xml);

            ValidadorXml.ValidaXML(NAMESPACE, "nfse_govdigitalws.xsd", doc);

            NfseServiceImplPctuService ws = new NfseServiceImplPctuService();
            ws.Url = url;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            if (url.StartsWith("https")) {
                ws.ClientCertificates.Add(certificado);
            }
            string retWS = ws.CancelarNfse(CABECALHO, xml);

            Log.WriteLine("RESPOSTA\r\n" + retWS);

            gsXmlPrefeitura = retWS;

            // Strips that exact pair of namespace declarations, then the ns2 and ns3 prefixes, so
            // the single-argument GetElementsByTagName finds elements by bare name. LoadXml throws
            // if the edited text is not well-formed.
            retWS = retWS.Replace("xmlns=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns2=\"http://www.abrasf.org.br/nfse.xsd\"", "");
            retWS = retWS.Replace("ns2:", "");
            retWS = retWS.Replace("ns3:", "");
            XmlDocument retDoc = new XmlDocument();
            retDoc.LoadXml(retWS);
            XmlNodeList xl;
            xl = retDoc.GetElementsByTagName("MensagemRetorno");
            // Any MensagemRetorno counts as failure. retornaMensagemRetorno reparses the stripped
            // reply to list every entry.
            if (xl != null && xl.Count > 0) {
                String erros = retornaMensagemRetorno(retWS);
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                    "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<ListaMensagemRetorno>" +
                       erros +
                    "</ListaMensagemRetorno>" +
                    "</CancelarNfseResposta>";
            }
            else {
                XmlNodeList xlNumero, xlCnpj, xlInscricaoMunicipal, xlCodigoCancelamento, xlCodigoMunicipio, xlDataHora;
                xlNumero = retDoc.GetElementsByTagName("Numero");
                xlCnpj = retDoc.GetElementsByTagName("Cnpj");
                xlInscricaoMunicipal = retDoc.GetElementsByTagName("InscricaoMunicipal");
                xlCodigoCancelamento = retDoc.GetElementsByTagName("CodigoCancelamento");
                xlCodigoMunicipio = retDoc.GetElementsByTagName("CodigoMunicipio");
                xlDataHora = retDoc.GetElementsByTagName("DataHora");

                // Converts the reply's first Numero back to program numbering by subtracting the
                // offset, unless the provider keeps the service's numbers; for example 1000042
                // becomes 42. The confirmation reports this value, while gsNumeroNota keeps the
                // raw text for archiving.
                if (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item))
                    giNumeroNfse = Int64.Parse(xlNumero[0].InnerText);
                else
                    giNumeroNfse = Int64.Parse(xlNumero[0].InnerText) - giFormatacaoNumero;

                gsNumeroNota = xlNumero[0].InnerText;

                // Each confirmation field comes from the first match of its element anywhere in
                // the reply, and the CpfCnpj is always wrapped as Cnpj. If the reply lacks any of
                // these elements, reading its text throws to the caller.
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                    "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<RetCancelamento><NfseCancelamento versao=\"2.01\">" +
                    "<Confirmacao>" +
                    "<Pedido>" +
                    "<InfPedidoCancelamento>" +
                    "<IdentificacaoNfse>" +
                    "<Numero>" + giNumeroNfse + "</Numero>" +
                    "<CpfCnpj><Cnpj>" + xlCnpj[0].InnerText + "</Cnpj></CpfCnpj>" +
                    "<InscricaoMunicipal>" + xlInscricaoMunicipal[0].InnerText + "</InscricaoMunicipal>" +
                    "<CodigoMunicipio>" + xlCodigoMunicipio[0].InnerText + "</CodigoMunicipio>" +
                    "</IdentificacaoNfse>" +
                    "<CodigoCancelamento>" + xlCodigoCancelamento[0].InnerText + "</CodigoCancelamento>" +
                    "</InfPedidoCancelamento>" +
                    "</Pedido>" +
                    "<DataHora>" + xlDataHora[0].InnerText + "</DataHora>" +
                    "</Confirmacao>" +
                    "</NfseCancelamento>" +
                    "</RetCancelamento>" +
                    "</CancelarNfseResposta>";
            }

            // Runs for both outcomes when gsNumeroNota is non-empty, archiving the unmodified
            // reply kept in gsXmlPrefeitura.
            if (gsNumeroNota != "") {
                GravaXmlPrefeitura.GravaXmlPrefeituraCancelamento(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }



        #region **********CONVERSÃO DE OBJETOS**********


        /// <summary>
        /// Reads the configurator key FormatacaoNumero for the provider, trims it and parses it as
        /// a long into piIniciar. The target is zeroed first, so a missing key, empty text,
        /// non-numeric text or overflow leaves 0, logs the reason and returns false. Example: "
        /// 1000000 " gives 1000000 and returns true.
        /// </summary>
        private static bool FormatacaoNumero(string psCnpj, ref long piIniciar) {
            piIniciar = 0;

            Log.WriteLine("Verificando formatação do número da prefeitura...");
            String lsBuscando = "FormatacaoNumero";
            String psValor = "";

            try {
                psValor = Funcoes.FunGenericas.BuscaComplementosConfigurador(psCnpj, lsBuscando).Trim();
                piIniciar = long.Parse(psValor);
            }
            catch (Exception e) {
                Log.WriteLine("Erro na formatação do número da Prefeitura: erro na selecao do parametro do xml do Configurador: " + lsBuscando + " - " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds one SubstituicaoNfse that pairs a cancellation of the substituted note with the
        /// replacement RPS. The loop walks QuantidadeRps entries but writes into a single request,
        /// so each pass overwrites the previous values and the last RPS determines the result. With
        /// QuantidadeRps 0, the request keeps empty RPS objects and no note number.
        /// </summary>
        private SubstituirNfseEnvio ConverteSubstituirNfse(nfsetipos.EnviarLoteRpsEnvio orig) {

            SubstituirNfseEnvio d = new SubstituirNfseEnvio();
            d.SubstituicaoNfse = new SubstituirNfseEnvioSubstituicaoNfse();
            // SubstituicaoNfse, InfPedidoCancelamento and the RPS declaration all take their Id
            // from the lot's NumeroLote as received, without the offset.
            d.SubstituicaoNfse.Id = orig.LoteRps.NumeroLote;
            d.SubstituicaoNfse.Pedido = new tcPedidoCancelamento();
            d.SubstituicaoNfse.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
            d.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
            // The CodigoMunicipio of the note to cancel, and the MunicipioIncidencia further down,
            // are fixed numbers rather than values from the request. CodigoCancelamento is fixed
            // too, with its Specified flag set so XmlSerializer writes it.
            d.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = 4314407;
            d.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
            d.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            d.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            d.SubstituicaoNfse.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            d.SubstituicaoNfse.Pedido.InfPedidoCancelamento.CodigoCancelamento = 2;
            d.SubstituicaoNfse.Pedido.InfPedidoCancelamento.Id = orig.LoteRps.NumeroLote;

            d.SubstituicaoNfse.Rps = new tcDeclaracaoPrestacaoServico();
            d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();

            d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Id = orig.LoteRps.NumeroLote;
            d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps = new tcInfRps();
            d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new tcIdentificacaoRps();
            d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido = new tcIdentificacaoRps();

            for (int i = 0; i < orig.LoteRps.QuantidadeRps; i++) {
                d.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = BuscaNfCancelar(orig.LoteRps.CpfCnpj.Item, orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Numero,
                                                                                                                                                                                orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Serie);
                if (!Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(orig.LoteRps.CpfCnpj.Item))
                    d.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = (Int64.Parse(d.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero) + giFormatacaoNumero).ToString();

                //ID PARA O RPS QUE ESTA SUBSTITUINDO
                nfsetipos.tcInfRps InfRps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico InfServico = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                // RPS number, series and type are copied unchanged, without the offset that
                // ConverteEnviarLoteRpsEnvio adds on the normal path.
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = InfRps.IdentificacaoRps.Numero;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = InfRps.IdentificacaoRps.Serie;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = InfRps.IdentificacaoRps.Tipo;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.DataEmissao = InfRps.DataEmissao;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.Status = InfRps.Status;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Numero = InfRps.RpsSubstituido.Numero;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Serie = InfRps.RpsSubstituido.Serie;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Tipo = InfRps.RpsSubstituido.Tipo;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Competencia = InfServico.Competencia;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = InfServico.RegimeEspecialTributacaoSpecified;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = InfServico.RegimeEspecialTributacao;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = InfServico.OptanteSimplesNacional;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.IncentivoFiscal = InfServico.IncentivoFiscal;
                // Values and service data are copied field by field together with their Specified
                // flags, so optional amounts absent from the request stay absent from the XML. The
                // Simples Nacional adjustments of ConverteEnviarLoteRpsEnvio are not applied here.
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico = new tcDadosServico();
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores = new tcValoresDeclaracaoServico();
                nfsetipos.tcDadosServico Servico = InfServico.Servico;
                nfsetipos.tcValoresDeclaracaoServico Valores = InfServico.Servico.Valores;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = Valores.ValorServicos;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified = Valores.ValorDeducoesSpecified;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes = Valores.ValorDeducoes;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = Valores.ValorPisSpecified;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = Valores.ValorPis;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = Valores.ValorCofinsSpecified;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = Valores.ValorCofins;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = Valores.ValorInssSpecified;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = Valores.ValorInss;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = Valores.ValorIrSpecified;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = Valores.ValorIr;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = Valores.ValorCsllSpecified;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = Valores.ValorCsll;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified = Valores.OutrasRetencoesSpecified;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes = Valores.OutrasRetencoes;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = Valores.ValorIssSpecified;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = Valores.ValorIss;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = Valores.AliquotaSpecified;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = Valores.Aliquota;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = Valores.DescontoIncondicionadoSpecified;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = Valores.DescontoIncondicionado;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified = Valores.DescontoCondicionadoSpecified;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado = Valores.DescontoCondicionado;

                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.IssRetido = Servico.IssRetido;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = Servico.ResponsavelRetencaoSpecified;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = Servico.ResponsavelRetencao;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ItemListaServico = Servico.ItemListaServico;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = Servico.CodigoCnaeSpecified;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoCnae = Servico.CodigoCnae;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = Servico.CodigoTributacaoMunicipio;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Discriminacao = Servico.Discriminacao;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = Servico.CodigoMunicipio;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoPais = Servico.CodigoPais;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = Servico.ExigibilidadeISS;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = 4314407;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.NumeroProcesso = Servico.NumeroProcesso;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador();
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = InfServico.Prestador.InscricaoMunicipal;
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new tcCpfCnpj();
                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = InfServico.Prestador.CpfCnpj.Item;

                // A taker whose address UF is EX, in any letter case, is treated as foreign and
                // gets no IdentificacaoTomador, while name, address and contact are still copied.
                // A taker without an address is treated as domestic.
                String estrangeiro = "N";
                if (InfServico.Tomador != null) {
                    if (InfServico.Tomador.Endereco != null) {
                        if (InfServico.Tomador.Endereco.Uf.ToUpper().Equals("EX")) {
                            estrangeiro = "S";
                        }
                    }

                    Log.WriteLine("Estrangeiro=> " + estrangeiro);

                    d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();
                    if (estrangeiro.Equals("N")) {
                        if (InfServico.Tomador.IdentificacaoTomador != null) {
                            d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                            if (InfServico.Tomador.IdentificacaoTomador.CpfCnpj != null) {
                                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (InfServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                                d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item = InfServico.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                            }
                            d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = InfServico.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                        }
                    }
                    d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.RazaoSocial = InfServico.Tomador.RazaoSocial;
                    if (InfServico.Tomador.Endereco != null) {
                        d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco = new tcEndereco();
                        d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Endereco = InfServico.Tomador.Endereco.Endereco;
                        d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Numero = InfServico.Tomador.Endereco.Numero;
                        d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento = InfServico.Tomador.Endereco.Complemento;
                        d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro = InfServico.Tomador.Endereco.Bairro;
                        d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = InfServico.Tomador.Endereco.CodigoMunicipioSpecified;
                        d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = InfServico.Tomador.Endereco.CodigoMunicipio;
                        d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = InfServico.Tomador.Endereco.Uf;
                    }
                    if (InfServico.Tomador.Contato != null) {
                        d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato = new tcContato();
                        d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato.Email = InfServico.Tomador.Contato.Email;
                        d.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = InfServico.Tomador.Contato.Telefone;
                    }
                }
            }
            return d;
        }


        /// <summary>
        /// Maps the generic lot to this service's lot type with versao 2.01 and one declaration per
        /// RPS, up to QuantidadeRps. Each RPS number gets the offset added, and the result also
        /// becomes the declaration Id. NumeroLote ends up as the last RPS's adjusted number, while
        /// LoteRps.Id ends up as the request's own Id. Tax values pass through rules driven by
        /// OptanteSimplesNacional and IssRetido.
        /// </summary>
        private EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig) {

            EnviarLoteRpsEnvio d = new EnviarLoteRpsEnvio();
            d.LoteRps = new tcLoteRps();
            d.LoteRps.versao = "2.01";
            d.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            d.LoteRps.CpfCnpj = new tcCpfCnpj();
            d.LoteRps.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            d.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            d.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            // Array size and loop count both come from QuantidadeRps, not from the length of the
            // request's ListaRps.
            d.LoteRps.ListaRps = new tcDeclaracaoPrestacaoServico[d.LoteRps.QuantidadeRps];

            for (int i = 0; i < d.LoteRps.QuantidadeRps; i++) {
                d.LoteRps.ListaRps[i] = new tcDeclaracaoPrestacaoServico();
                nfsetipos.tcInfRps InfRps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico InfServico = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Competencia = InfServico.Competencia;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = InfServico.OptanteSimplesNacional;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.IncentivoFiscal = InfServico.IncentivoFiscal;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = InfServico.RegimeEspecialTributacao;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = InfServico.RegimeEspecialTributacaoSpecified;
                // This Id is replaced a few lines below by the adjusted RPS number.
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Id = InfRps.Id;

                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps = new tcInfRps();
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.DataEmissao = InfRps.DataEmissao;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new tcIdentificacaoRps();

                // Adds the offset to the RPS number: RPS 15 with offset 1000000 becomes 1000015,
                // which is used for the declaration Id, IdentificacaoRps.Numero and NumeroLote.
                // Int64.Parse throws on non-numeric RPS numbers.
                giNumeroRPS = Int64.Parse(InfRps.IdentificacaoRps.Numero) + giFormatacaoNumero;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Id = giNumeroRPS.ToString();


                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = giNumeroRPS.ToString();
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = InfRps.IdentificacaoRps.Serie;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = InfRps.IdentificacaoRps.Tipo;

                // Reassigned on every pass, so with several RPS the lot number follows the last
                // one. LoteRps.Id is overwritten again from the request a few lines below.
                d.LoteRps.NumeroLote = giNumeroRPS.ToString();
                d.LoteRps.Id = giNumeroRPS.ToString();
                // RpsSubstituido is copied only when the request has one. A non-null value
                // serializes as an element whose name is what the substring test in
                // BeltaroEnviarLoteRps looks for.
                if (InfRps.RpsSubstituido != null) {
                    d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido = new tcIdentificacaoRps();
                    d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Numero = InfRps.RpsSubstituido.Numero;
                    d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Serie = InfRps.RpsSubstituido.Serie;
                    d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Tipo = InfRps.RpsSubstituido.Tipo;
                }
                d.LoteRps.Id = orig.LoteRps.Id;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.Status = InfRps.Status;

                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico = new tcDadosServico();

                nfsetipos.tcDadosServico Servico = InfServico.Servico;
                nfsetipos.tcValoresDeclaracaoServico Valores = InfServico.Servico.Valores;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores = new tcValoresDeclaracaoServico();

                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = Valores.ValorServicos;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado = Valores.DescontoCondicionado;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified = Valores.DescontoCondicionadoSpecified;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = Valores.DescontoIncondicionado;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = Valores.DescontoIncondicionadoSpecified;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes = Valores.OutrasRetencoes;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified = Valores.OutrasRetencoesSpecified;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = Valores.ValorCofins;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = Valores.ValorCofinsSpecified;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = Valores.ValorCsll;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = Valores.ValorCsllSpecified;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes = Valores.ValorDeducoes;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified = Valores.ValorDeducoesSpecified;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = Valores.ValorInss;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = Valores.ValorInssSpecified;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = Valores.ValorIr;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = Valores.ValorIrSpecified;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = Valores.ValorPis;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = Valores.ValorPisSpecified;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = Valores.Aliquota;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = Valores.AliquotaSpecified;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = Valores.ValorIss;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = Valores.ValorIssSpecified;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.IssRetido = Servico.IssRetido;

                // When OptanteSimplesNacional is 1, a configured simplesNacAliqISS replaces the
                // rate and zeroes ValorIss, keeping the Specified flags from the request. With no
                // configured value, both are zeroed and their Specified flags cleared, so neither
                // element is serialized. Example: simplesNacAliqISS 2.5 gives Aliquota 2.5 and
                // ValorIss 0, parsed by Convert.ToDecimal using the current culture.
                if (d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.OptanteSimplesNacional == 1) {
                    String aliqISS = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "simplesNacAliqISS").Trim().ToLower();

                    if (!string.IsNullOrEmpty(aliqISS)) {
                        d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = Convert.ToDecimal(aliqISS);
                        d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = 0;
                    }
                    else {
                        d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = 0;
                        d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = 0;
                        d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = false;
                        d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = false;
                    }
                }

                // When OptanteSimplesNacional is 2 and IssRetido is 2, rate and ISS value are
                // zeroed and left out of the XML in the same way.
                if (d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.OptanteSimplesNacional == 2 && d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.IssRetido == 2) {
                    d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = 0;
                    d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = 0;
                    d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = false;
                    d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = false;
                }

                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoPais = Servico.CodigoPais;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoCnae = Servico.CodigoCnae;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = Servico.CodigoCnaeSpecified;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = Servico.CodigoMunicipio;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = Servico.CodigoTributacaoMunicipio;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = Servico.Discriminacao;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = Servico.ExigibilidadeISS;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ItemListaServico = Servico.ItemListaServico;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                // MunicipioIncidencia is always written, and is copied from the service's
                // CodigoMunicipio.
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = Servico.CodigoMunicipio;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.NumeroProcesso = Servico.NumeroProcesso;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = Servico.ResponsavelRetencao;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = Servico.ResponsavelRetencaoSpecified;

                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador();
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new tcCpfCnpj();
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = InfServico.Prestador.CpfCnpj.Item;
                d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = InfServico.Prestador.InscricaoMunicipal;

                // Same foreign-taker rule as in ConverteSubstituirNfse: UF EX in any case drops
                // IdentificacaoTomador. This copy also writes Cep, and copies Complemento only
                // when it is not null.
                String estrangeiro = "N";
                if (InfServico.Tomador != null) {
                    d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();
                    nfse_govdigitalws.tcDadosTomador tomador = d.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Tomador;
                    nfsetipos.tcDadosTomador tomadorOrigem = InfServico.Tomador;

                    if (InfServico.Tomador.Endereco != null) {
                        if (InfServico.Tomador.Endereco.Uf.ToUpper().Equals("EX")) {
                            estrangeiro = "S";
                        }
                    }
                    Log.WriteLine("Estrangeiro=> " + estrangeiro);

                    if (estrangeiro.Equals("N")) {
                        if (tomadorOrigem.IdentificacaoTomador != null) {
                            tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                            if (tomadorOrigem.IdentificacaoTomador.CpfCnpj != null) {
                                tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                                tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (tomadorOrigem.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                                tomador.IdentificacaoTomador.CpfCnpj.Item = tomadorOrigem.IdentificacaoTomador.CpfCnpj.Item;
                            }
                            tomador.IdentificacaoTomador.InscricaoMunicipal = tomadorOrigem.IdentificacaoTomador.InscricaoMunicipal;
                        }
                    }
                    tomador.RazaoSocial = tomadorOrigem.RazaoSocial;
                    if (tomadorOrigem.Endereco != null) {
                        tomador.Endereco = new tcEndereco();
                        tomador.Endereco.Endereco = tomadorOrigem.Endereco.Endereco;
                        tomador.Endereco.Numero = tomadorOrigem.Endereco.Numero;
                        if (tomadorOrigem.Endereco.Complemento != null)
                            tomador.Endereco.Complemento = tomadorOrigem.Endereco.Complemento;
                        tomador.Endereco.Bairro = tomadorOrigem.Endereco.Bairro;
                        tomador.Endereco.CodigoMunicipioSpecified = tomadorOrigem.Endereco.CodigoMunicipioSpecified;
                        tomador.Endereco.CodigoMunicipio = tomadorOrigem.Endereco.CodigoMunicipio;
                        tomador.Endereco.Cep = tomadorOrigem.Endereco.Cep;
                        tomador.Endereco.Uf = tomadorOrigem.Endereco.Uf;
                    }
                    if (tomadorOrigem.Contato != null) {
                        tomador.Contato = new tcContato();
                        tomador.Contato.Telefone = tomadorOrigem.Contato.Telefone;
                        tomador.Contato.Email = tomadorOrigem.Contato.Email;
                    }
                }
            }
            return d;
        }

        /// <summary>
        /// Builds the cancellation request. The request's note number passes through
        /// retornaNumeroNfse and Int64.Parse, then gets the offset added unless the provider keeps
        /// the service's numbers, so 42 becomes 1000042. The result is stored in giNumeroNfse and
        /// written as IdentificacaoNfse.Numero. CodigoCancelamento is always the fixed value 2,
        /// whatever the request carried.
        /// </summary>
        public CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig) {
            CancelarNfseEnvio d = new CancelarNfseEnvio();
            d.Pedido = new tcPedidoCancelamento();
            d.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
            d.Pedido.InfPedidoCancelamento.Id = orig.Pedido.InfPedidoCancelamento.Id;
            d.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
            d.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
            d.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            d.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;

            if (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item)) {
                giNumeroNfse = Int64.Parse(Funcoes.FunGenericas.retornaNumeroNfse(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero));
            }
            else {
                giNumeroNfse = Int64.Parse(Funcoes.FunGenericas.retornaNumeroNfse(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero)) + giFormatacaoNumero;
            }

            d.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = giNumeroNfse.ToString();
            d.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            d.Pedido.InfPedidoCancelamento.CodigoCancelamento = 2;
            d.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;

            return d;
        }
        #endregion

        /// <summary>
        /// Reparses resp and rebuilds every MensagemRetorno, in any namespace, from its direct
        /// Codigo, Mensagem and Correcao children, leaving Correcao out when it is blank. Text is
        /// concatenated as found. When no entry exists, it returns a single fixed entry with code
        /// 9999 that points to the log. Example: entries E1 and E2 give two concatenated fragments,
        /// in reply order.
        /// </summary>
        private String retornaMensagemRetorno(String resp) {
            String listaMensagens = "";
            XmlDocument retDoc = new XmlDocument();
            retDoc.LoadXml(resp);
            XmlNodeList lxListaMensagemRetorno;
            lxListaMensagemRetorno = retDoc.GetElementsByTagName("MensagemRetorno", "*");

            if (lxListaMensagemRetorno != null) {
                if (lxListaMensagemRetorno.Count > 0) {
                    String lsMensagem = lxListaMensagemRetorno[0].FirstChild.Value;
                    XmlNodeList lxMensagemRetorno;
                    lxMensagemRetorno = retDoc.GetElementsByTagName("MensagemRetorno", "*");
                    if (lxMensagemRetorno != null) {
                        if (lxMensagemRetorno.Count > 0) {
                            for (int im = 0; im < lxMensagemRetorno.Count; im++) {
                                XmlNode xn1 = lxMensagemRetorno[im];

                                String codigo = "";
                                String mensagem = "";
                                String correcao = "";

                                foreach (XmlNode xe in xn1.ChildNodes) {

                                    if (xe.LocalName.Equals("Codigo"))
                                        codigo = xe.InnerText;
                                    else if (xe.LocalName.Equals("Mensagem"))
                                        mensagem = xe.InnerText;
                                    else if (xe.LocalName.Equals("Correcao"))
                                        correcao = xe.InnerText;
                                }

                                listaMensagens = listaMensagens + "<MensagemRetorno>" +
                                                                    "<Codigo>" + codigo + "</Codigo>" +
                                                                    "<Mensagem>" + mensagem + "</Mensagem>" +
                                                                    (correcao.Trim().Length > 0 ? "<Correcao>" + correcao + "</Correcao>" : "") +
                                                                    "</MensagemRetorno>";
                            }
                        }

                    }

                    return listaMensagens;

                }
                else {
                    String erroRetorno = "Erro XML retorno. Não foi encontrada lista de erros!";
                    return "<MensagemRetorno><Codigo>9999</Codigo><Mensagem>" + erroRetorno +
                          "</Mensagem><Correcao>Verificar Log de resposta da prefeitura</Correcao></MensagemRetorno>";

                }

            }
            else {
                return "<MensagemRetorno><Codigo>9999</Codigo><Mensagem>Erro XML retorno. Não foi encontrada lista de erros!" +
                      "</Mensagem><Correcao>Verificar Log de resposta da prefeitura</Correcao></MensagemRetorno>";
            }

        }

        /// <summary>
        /// Opens the RPS-keyed lotes file CPFCNPJ.numRps.seRps and returns its sixth line (index
        /// 5), the stored note number. It returns an empty string when the file has fewer than six
        /// lines, and File.ReadAllLines throws when the file is absent. numRps is used as received,
        /// so it must match the number without leading zeros that the send methods wrote.
        /// </summary>
        private String BuscaNfCancelar(String cnpj, String numRps, String seRps) {

            String gsNumeroNotaCancelar = "";

            String[] lines = System.IO.File.ReadAllLines("lotes\\" + cnpj + "." + numRps + "." + seRps);

            for (int i = 0; i < lines.Length; i++) {
                if (i == 5) {
                    Log.WriteLine("Nro NOTA A SER CANCELADA: " + lines[i]);
                    gsNumeroNotaCancelar = lines[i];
                }

            }
            return gsNumeroNotaCancelar;
        }
    }
}
