/*
 * Deserializes an embedded XML branding resource once, in BrandingResourceResolver's static
 * constructor, into BrandingXmlModel. It then answers case-insensitive lookups by Name against the
 * model's arrays. If the resource "UI.Desktop.Branding.Vendor.xml" is absent, the model stays null
 * and every public lookup throws through AssertModel. Each lookup takes the first matching entry,
 * so a later duplicate name has no effect, and each lookup has its own fallback for a missing
 * name.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace Shared
{
    [Serializable]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlType(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false, ElementName = "Branding")]
    public class BrandingXmlModel
    {

        /// <summary>
        /// Each array is a wrapper element that holds repeated children named by XmlArrayItem; for
        /// example, Products contains ProductId elements, and Theme and OemId both use Item
        /// children.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("ProductId", IsNullable = false)]
        public string[] Products { get; set; }

        [System.Xml.Serialization.XmlArrayItemAttribute("Feature", IsNullable = false)]
        public string[] Features { get; set; }

        [System.Xml.Serialization.XmlArrayItemAttribute("String", IsNullable = false)]
        public BrandingString[] Strings { get; set; }

        [System.Xml.Serialization.XmlArrayItemAttribute("Image", IsNullable = false)]
        public BrandingImage[] Images { get; set; }

        [System.Xml.Serialization.XmlArrayItemAttribute("Item", IsNullable = false)]
        public BrandingItem[] Theme { get; set; }

        [System.Xml.Serialization.XmlArrayItemAttribute("Item", IsNullable = false)]
        public BrandingItem[] OemId { get; set; }
    }

    [Serializable]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlType(AnonymousType = true)]
    public class BrandingString
    {

        /// <summary>
        /// Name is read from the element's Name attribute and Value from its text content;
        /// BrandingImage and BrandingItem are mapped the same way.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value { get; set; }
    }

    [Serializable]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlType(AnonymousType = true)]
    public class BrandingImage
    {

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value { get; set; }
    }

    [Serializable]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlType(AnonymousType = true)]
    public class BrandingItem
    {

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value { get; set; }
    }

    public static class BrandingResourceResolver
    {
        private static readonly BrandingXmlModel _model;

        static BrandingResourceResolver()
        {
            BrandingXmlModel model = null;

            using (var brandingFileStream =
                System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("UI.Desktop.Branding.Vendor.xml"))
            {
                if (brandingFileStream != null)
                {
                    var ser = new System.Xml.Serialization.XmlSerializer(typeof(BrandingXmlModel));
                    model = (BrandingXmlModel)ser.Deserialize(brandingFileStream);
                }
            }

            _model = model;
        }

        /// <summary>
        /// An absent or empty Products list allows every product; otherwise the id must match an
        /// entry ignoring case, so "abc" matches "ABC".
        /// </summary>
        public static bool CheckProduct(string productId)
        {
            AssertModel();

            return _model.Products == null ||
                   _model.Products.Length == 0 ||
                   _model.Products.Contains(productId, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Follows the same rule as CheckProduct: with no Features configured, every feature name
        /// passes.
        /// </summary>
        public static bool CheckFeature(string feature)
        {
            AssertModel();

            return _model.Features == null ||
                   _model.Features.Length == 0 ||
                   _model.Features.Contains(feature, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing id returns a visible placeholder instead of throwing, so id "NoConnection"
        /// with no entry yields "Resource String &lt;NoConnection&gt;".
        /// </summary>
        public static string GetString(string id)
        {
            AssertModel();

            var searchResult = _model.Strings?.FirstOrDefault(s => string.Equals(s.Name, id, StringComparison.OrdinalIgnoreCase));
            if (searchResult == null)
            {
                var message = $"Resource String <{id}>";
                return message;
            }

            return searchResult.Value;
        }

        /// <summary>
        /// A missing name returns id itself, so a literal resource id passed in comes back
        /// unchanged.
        /// </summary>
        public static string GetImageResourceId(string id)
        {
            AssertModel();
            var searchResult = _model.Images?.FirstOrDefault(s => string.Equals(s.Name, id, StringComparison.OrdinalIgnoreCase));
            if (searchResult == null)
                return id;
            return searchResult.Value;
        }

        /// <summary>
        /// A missing name returns an empty string, which int.TryParse in InitWidgetPosition
        /// rejects, so that coordinate is left as it is.
        /// </summary>
        public static string GetThemeProperty(string id)
        {
            AssertModel();
            var searchResult = _model.Theme?.FirstOrDefault(s => string.Equals(s.Name, id, StringComparison.OrdinalIgnoreCase));
            if (searchResult == null)
                return string.Empty;
            return searchResult.Value;
        }

        /// <summary>
        /// Int32Converter parses the matched text. A name with no entry returns 0, while text the
        /// converter cannot parse makes ConvertFromString throw instead of falling back to 0.
        /// </summary>
        public static Int32 GetOemIdProperty(string id)
        {
            AssertModel();
            var searchResult = _model.OemId?.FirstOrDefault(s => string.Equals(s.Name, id, StringComparison.OrdinalIgnoreCase));
            
            if (searchResult != null)
            {
                TypeConverter typeConv = new Int32Converter();
                object convFrom = typeConv.ConvertFromString(searchResult.Value);
                if(convFrom != null)
                    return (int)convFrom;
            }

            return 0;
        }

        /// <summary>
        /// Every public method calls this guard first, because the static constructor leaves _model
        /// null when the resource is missing.
        /// </summary>
        private static void AssertModel()
        {
            if (_model == null)
                throw new Exception("Model is not initialized");
        }
    }
}
