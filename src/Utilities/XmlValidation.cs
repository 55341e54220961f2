/*
 * Checks XML text for well-formedness, checks XSD text as a schema, and validates XML against XSD
 * or DTD text, reporting a pass flag and the messages collected. The flag and the message text are
 * instance fields shared by every method. Each public check first calls Reset, sets isValid to
 * true once its setup is done, and lets ValidationHandler set it back to false and append one line
 * per reported problem. ValidationMessage therefore holds only the latest check's messages, and
 * calls on one instance must not overlap.
 */
using System;
using System.Xml;
using System.Xml.Schema;

namespace Melnozo.Win.Core.Utilities
{
    /// <summary>
    /// XML、XSD、DTD 比較ユーティリティ
    /// </summary>
    public class XmlValidation
    {
        private string message;
        /// <summary>
        /// Decides whether warnings count as failures and are recorded; it is true from the
        /// constructor and is changed through ValidateWarnings.
        /// </summary>
        private bool warnings;
        private bool isValid;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public XmlValidation()
        {
            warnings = true;
        }

        /// <summary>
        /// Starts each check as failed with no messages, so a check that throws before setting
        /// isValid to true reports false.
        /// </summary>
        private void Reset()
        {
            isValid = false;
            message = "";
        }

        /// <summary>
        /// Errors always fail the check and add an "ERROR: " line, while warnings do so with a
        /// "WARNING: " line only when ValidateWarnings is true and are ignored otherwise. Lines are
        /// appended in the order reported, each ending with a newline.
        /// </summary>
        private void ValidationHandler(object sender, ValidationEventArgs e)
        {
            if (e.Severity == XmlSeverityType.Error)
            {
                isValid = false;
                message = message + "ERROR: " + e.Message + Environment.NewLine;
            }
            else if (ValidateWarnings && e.Severity == XmlSeverityType.Warning)
            {
                isValid = false;
                message = message + "WARNING: " + e.Message + Environment.NewLine;
            }
        }

        /// <summary>
        /// 比較メッセージ
        /// </summary>
        public string ValidationMessage
        {
            get { return message; }
        }

        /// <summary>
        /// 比較の警告を取得または設定する値
        /// </summary>
        public bool ValidateWarnings
        {
            get { return warnings; }
            set { warnings = value; }
        }

        /// <summary>
        /// XMLを比較する
        /// </summary>
        /// <param name="xml">XML</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>比較できるかどうか</returns>
        public bool ValidateXml(string xml, bool throwOnError)
        {
            Reset();

            try
            {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                isValid = true;

                try
                {
                    // Checks well-formedness only; with no resolver set, external entities or DTDs
                    // that the text references are not loaded.
                    doc.LoadXml(xml);
                }
                catch (XmlException e)
                {
                    isValid = false;
                    message = message + "ERROR: " + e.Message + Environment.NewLine;
                }
            }
            catch
            {
                // Exceptions other than XmlException fail the check without adding a message.
                isValid = false;
                if (throwOnError)
                {
                    throw;
                }
            }

            return isValid;
        }

        /// <summary>
        /// XML スキーマ定義言語 (XSD) ファイルを比較する
        /// </summary>
        /// <param name="xsd">XSD</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>比較できるかどうか</returns>
        public bool ValidateXsd(string xsd, bool throwOnError)
        {
            Reset();

            try
            {
                var schemaSet = new XmlSchemaSet();

                // Add reads and checks the schema before the handler is attached, so a schema
                // fault found there is thrown and lands in the catch below with no message; only
                // problems found by Compile reach ValidationHandler.
                schemaSet.Add(null, XmlUtility.GetXmlReader(xsd, throwOnError));
                schemaSet.ValidationEventHandler += new ValidationEventHandler(ValidationHandler);

                isValid = true;

                // Compile checks the set as a whole, and with the handler attached its problems
                // are reported to the handler instead of ending the method.
                schemaSet.Compile();
            }
            catch
            {
                isValid = false;
                if (throwOnError)
                {
                    throw;
                }
            }

            return isValid;
        }

        /// <summary>
        /// ドキュメントの XML データを XML スキーマ定義言語 (XSD) スキーマに対して比較する
        /// </summary>
        /// <param name="xml">XML</param>
        /// <param name="xsd">XSD</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>比較できるかどうか</returns>
        public bool ValidateXmlAgainstXsd(string xml, string xsd, bool throwOnError)
        {
            Reset();

            try
            {
                var settings = new XmlReaderSettings();

                settings.Schemas.Add(null, XmlUtility.GetXmlReader(xsd, throwOnError));
                settings.ValidationType = ValidationType.Schema;
                settings.ValidationEventHandler += new ValidationEventHandler(ValidationHandler);

                var reader = XmlReader.Create(XmlUtility.GetStringReader(xml, throwOnError), settings);

                isValid = true;

                // Reading every node drives the validation: schema errors go to the handler while
                // reading continues, and malformed xml throws an XmlException that fails the check
                // with no message.
                while (reader.Read()) { }
            }
            catch
            {
                isValid = false;
                if (throwOnError)
                {
                    throw;
                }
            }

            return isValid;
        }

        /// <summary>
        /// ドキュメントの XML データを文書型定義 (DTD) に対して比較する
        /// </summary>
        /// <param name="xml">XML</param>
        /// <param name="dtd">DTD</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>比較できるかどうか</returns>
        public bool ValidateXmlAgainstDtd(string xml, string dtd, bool throwOnError)
        {
            Reset();

            try
            {
                var settings = new XmlReaderSettings();

                // DTD parsing must be enabled here, because with the default settings the reader
                // rejects the DOCTYPE built below.
                settings.DtdProcessing = DtdProcessing.Parse;
                settings.ValidationType = ValidationType.DTD;
                settings.ValidationEventHandler += new ValidationEventHandler(ValidationHandler);

                // The DTD text becomes the internal subset of a document type named after xml's
                // root element, put in place of xml's declaration and document type, so the
                // reader validates xml's root element against it.
                var root = XmlUtility.GetDocument(xml, throwOnError).DocumentElement;
                // Example: xml "<?xml version="1.0"?><note><to>x</to></note>" with dtd "<!ELEMENT
                // note (to)><!ELEMENT to (#PCDATA)>" gives "<!DOCTYPE note [<!ELEMENT note
                // (to)><!ELEMENT to (#PCDATA)>]><note><to>x</to></note>". If xml does not parse
                // while throwOnError is false, GetDocument gives null and reading DocumentElement
                // throws, so the check returns false with no message.
                var reader = XmlReader.Create(XmlUtility.GetStringReader("<!DOCTYPE " + root.Name + " [" + dtd + "]>" + root.OuterXml, throwOnError), settings);

                isValid = true;

                while (reader.Read()) { }
            }
            catch
            {
                isValid = false;
                if (throwOnError)
                {
                    throw;
                }
            }

            return isValid;
        }
    }
}
