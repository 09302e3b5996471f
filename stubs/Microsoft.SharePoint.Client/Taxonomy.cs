// Stand-in for Microsoft.SharePoint.Client.Taxonomy: the term stores are read from taxonomy.xml in the
// SHAREPOINT_STANDIN_ROOT folder: <TermStores><TermStore Id=".."><TermSet Id=".."><Term Id=".." Name=".."/>...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TaxonomyField : Field
    {
        internal TaxonomyField(Field field) : base(field)
        {
        }
    }

    public class TaxonomySession : ClientObject
    {
        private TaxonomySession(ClientRuntimeContext context) : base(context)
        {
        }

        public static TaxonomySession GetTaxonomySession(ClientRuntimeContext context) => new TaxonomySession(context);

        public TermStoreCollection TermStores => new TermStoreCollection(Context);
    }

    public class TermStoreCollection : ClientObjectCollection<TermStore>
    {
        internal TermStoreCollection(ClientRuntimeContext context)
            : base(context, () => Stores().Select(s => new TermStore(context, () => s)))
        {
        }

        private static IEnumerable<XElement> Stores()
        {
            var path = Path.Combine(Store.LocalPath(""), "taxonomy.xml");
            return System.IO.File.Exists(path) ? XElement.Load(path).Elements("TermStore") : Enumerable.Empty<XElement>();
        }

        public TermStore GetById(Guid id) => new TermStore(Context, () =>
            Stores().FirstOrDefault(s => Guid.Parse(s.Attribute("Id").Value) == id) ?? throw new ServerException("Specified argument was out of the range of valid values."));
    }

    public class TermStore : ClientObject
    {
        private readonly Func<XElement> _element;

        internal TermStore(ClientRuntimeContext context, Func<XElement> element) : base(context)
        {
            _element = element;
        }

        internal override void Check() => _element();

        public TermSet GetTermSet(Guid termSetId) => new TermSet(Context, () =>
            _element().Elements("TermSet").FirstOrDefault(s => Guid.Parse(s.Attribute("Id").Value) == termSetId) ?? throw new ServerException("Specified argument was out of the range of valid values."));
    }

    public class TermSetItem : ClientObject
    {
        internal TermSetItem(ClientRuntimeContext context, Func<XElement> element) : base(context)
        {
            Element = element;
        }

        internal Func<XElement> Element { get; }

        internal override void Check() => Element();

        public TermCollection Terms => new TermCollection(Context, () => Element().Elements("Term").Select(t => new Term(Context, () => t)), Check);
    }

    public class TermSet : TermSetItem
    {
        internal TermSet(ClientRuntimeContext context, Func<XElement> element) : base(context, element)
        {
        }
    }

    public class Term : TermSetItem
    {
        internal Term(ClientRuntimeContext context, Func<XElement> element) : base(context, element)
        {
        }

        /// <summary>
        /// Name, Id and TermsCount read the XML element each time they are used, with no Load or
        /// ExecuteQuery needed, while in the real client object model a property that was not
        /// loaded throws PropertyOrFieldNotInitializedException.
        /// </summary>
        public string Name => Element().Attribute("Name")?.Value;

        public Guid Id => Guid.Parse(Element().Attribute("Id").Value);

        public int TermsCount => Element().Elements("Term").Count();
    }

    public class TermCollection : ClientObjectCollection<Term>
    {
        internal TermCollection(ClientRuntimeContext context, Func<IEnumerable<Term>> items, Action check) : base(context, items, check)
        {
        }
    }
}
