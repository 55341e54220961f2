/*
 * Checks XmlValidation, whose methods return a bool and leave a ValidationMessage behind. The
 * message starts with "ERROR: " or "WARNING: " on failure and is empty after a success. One
 * instance is reused across calls within each test, so every check relies on the message being
 * reset by the next call. The ValidateWarnings property decides whether a schema warning alone
 * fails validation.
 */
using Melnozo.Win.Core.Utilities;
using Xunit;

namespace Melnozo.Win.Core.Tests
{
    public class XmlValidationTests
    {
        /// <summary>
        /// A schema declaring a single element, port, of type int.
        /// </summary>
        private const string Xsd = "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='port' type='xs:int'/></xs:schema>";

        /// <summary>
        /// The DTD requires at least one server inside servers, and each server must be empty and
        /// carry a name.
        /// </summary>
        private const string Dtd = "<!ELEMENT servers (server+)><!ELEMENT server EMPTY><!ATTLIST server name CDATA #REQUIRED>";

        [Fact]
        public void XmlIsCheckedForWellFormedness()
        {
            var validation = new XmlValidation();
            Assert.True(validation.ValidateXml("<a><b/></a>", true));
            Assert.Equal(string.Empty, validation.ValidationMessage);
            Assert.False(validation.ValidateXml("<a><b></a>", true));
            Assert.StartsWith("ERROR: ", validation.ValidationMessage);
        }

        [Fact]
        public void SchemasAreCheckedWithOrWithoutTheirWarnings()
        {
            var validation = new XmlValidation();
            Assert.True(validation.ValidateXsd(Xsd, true));
            // xs:number is not a built-in schema type, so the schema fails. Under false this
            // returns false instead of throwing.
            Assert.False(validation.ValidateXsd(Xsd.Replace("xs:int", "xs:number"), false));
            Assert.Contains("ERROR: ", validation.ValidationMessage);

            // An empty choice only draws a warning.
            string warned = "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='a'><xs:complexType><xs:choice/></xs:complexType></xs:element></xs:schema>";
            // An empty choice draws only a warning, yet with warnings checked that still fails
            // validation.
            Assert.False(validation.ValidateXsd(warned, true));
            Assert.StartsWith("WARNING: ", validation.ValidationMessage);
            // Once warnings are ignored, the same schema passes and the message is cleared.
            validation.ValidateWarnings = false;
            Assert.True(validation.ValidateXsd(warned, true));
            Assert.Equal(string.Empty, validation.ValidationMessage);
        }

        [Fact]
        public void XmlIsValidatedAgainstASchema()
        {
            var validation = new XmlValidation();
            Assert.True(validation.ValidateXmlAgainstXsd("<port>3389</port>", Xsd, true));
            Assert.False(validation.ValidateXmlAgainstXsd("<port>rdp</port>", Xsd, true));
            // The message names the rejected value.
            Assert.Contains("'rdp' is invalid", validation.ValidationMessage);
            Assert.False(validation.ValidateXmlAgainstXsd("<port>", Xsd, false));
        }

        [Fact]
        public void XmlIsValidatedAgainstTheGivenDtd()
        {
            var validation = new XmlValidation();
            Assert.True(validation.ValidateXmlAgainstDtd("<?xml version=\"1.0\"?>\n<servers><server name=\"a\"/></servers>", Dtd, true));
            Assert.Equal(string.Empty, validation.ValidationMessage);
            // A document carrying its own DOCTYPE also passes when checked with the given DTD.
            Assert.True(validation.ValidateXmlAgainstDtd("<!DOCTYPE servers [<!ELEMENT servers ANY>]>\n<servers><server name=\"a\"/></servers>", Dtd, true));

            // Both faults appear in one message: the server without a name and the undeclared
            // group element.
            Assert.False(validation.ValidateXmlAgainstDtd("<servers><server/><group/></servers>", Dtd, true));
            Assert.Contains("name", validation.ValidationMessage);
            Assert.Contains("group", validation.ValidationMessage);
            Assert.False(validation.ValidateXmlAgainstDtd("<servers>", Dtd, false));
        }
    }
}
