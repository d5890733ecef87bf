// Stand-in for EntityFramework6.Npgsql (the EF6 provider for PostgreSQL), which is not served here.
// The store types that the 5D table and the migrations history table use, and their EDM types.
using System;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.Linq;
using System.Xml;

namespace Npgsql
{
    internal class NpgsqlProviderManifest : DbXmlEnabledProviderManifest
    {
        internal const string Token = "PostgreSQL";

        /// <summary>The longest varchar(n); a varchar given no length gets it and is written unbounded.</summary>
        internal const int VarcharMax = 10485760;

        /// <summary>
        /// This manifest lists only six store types, where EntityFramework6.Npgsql lists many more,
        /// such as int8, numeric, float8 and uuid.
        /// </summary>
        private const string Xml = @"<?xml version='1.0' encoding='utf-8'?>
<ProviderManifest Namespace='Npgsql' xmlns='http://schemas.microsoft.com/ado/2006/04/edm/providermanifest'>
  <Types>
    <Type Name='int4' PrimitiveTypeKind='Int32' />
    <Type Name='varchar' PrimitiveTypeKind='String'>
      <FacetDescriptions>
        <MaxLength Minimum='1' Maximum='10485760' DefaultValue='10485760' Constant='false' />
        <Unicode DefaultValue='true' Constant='true' />
        <FixedLength DefaultValue='false' Constant='true' />
      </FacetDescriptions>
    </Type>
    <Type Name='text' PrimitiveTypeKind='String'>
      <FacetDescriptions>
        <MaxLength DefaultValue='1073741823' Constant='true' />
        <Unicode DefaultValue='true' Constant='true' />
        <FixedLength DefaultValue='false' Constant='true' />
      </FacetDescriptions>
    </Type>
    <Type Name='timestamp' PrimitiveTypeKind='DateTime'>
      <FacetDescriptions>
        <Precision Minimum='0' Maximum='6' DefaultValue='6' Constant='false' />
      </FacetDescriptions>
    </Type>
    <Type Name='bytea' PrimitiveTypeKind='Binary'>
      <FacetDescriptions>
        <MaxLength DefaultValue='1073741823' Constant='true' />
        <FixedLength DefaultValue='false' Constant='true' />
      </FacetDescriptions>
    </Type>
    <Type Name='bool' PrimitiveTypeKind='Boolean' />
  </Types>
</ProviderManifest>";

        public NpgsqlProviderManifest() : base(XmlReader.Create(new StringReader(Xml)))
        {
        }

        private PrimitiveType Store(string name) => GetStoreTypes().Single(t => t.Name == name);

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            var edm = PrimitiveType.GetEdmPrimitiveType(((PrimitiveType)storeType.EdmType).PrimitiveTypeKind);
            switch (storeType.EdmType.Name)
            {
                case "varchar":
                    return storeType.Facets.TryGetValue("MaxLength", false, out var maxLength) && maxLength.Value is int n
                        ? TypeUsage.CreateStringTypeUsage(edm, true, false, n)
                        : TypeUsage.CreateStringTypeUsage(edm, true, false);
                case "text":
                    return TypeUsage.CreateStringTypeUsage(edm, true, false);
                case "bytea":
                    return TypeUsage.CreateBinaryTypeUsage(edm, false);
                default:
                    return TypeUsage.CreateDefaultTypeUsage(edm);
            }
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            switch (((PrimitiveType)edmType.EdmType).PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Int32:
                    return TypeUsage.CreateDefaultTypeUsage(Store("int4"));
                case PrimitiveTypeKind.String:
                    return edmType.Facets.TryGetValue("MaxLength", false, out var maxLength) && maxLength.Value is int n
                        ? TypeUsage.CreateStringTypeUsage(Store("varchar"), true, false, n)
                        : TypeUsage.CreateDefaultTypeUsage(Store("text"));
                case PrimitiveTypeKind.DateTime:
                    return TypeUsage.CreateDefaultTypeUsage(Store("timestamp"));
                case PrimitiveTypeKind.Binary:
                    return TypeUsage.CreateDefaultTypeUsage(Store("bytea"));
                case PrimitiveTypeKind.Boolean:
                    return TypeUsage.CreateDefaultTypeUsage(Store("bool"));
                default:
                    throw new NotSupportedException("The stand-in provider has no store type for " + edmType.EdmType.Name);
            }
        }

        protected override XmlReader GetDbInformation(string informationType)
        {
            // Every information type throws in this stub, unlike EntityFramework6.Npgsql, which
            // returns its store schema definition and mapping for those requests.
            throw new ProviderIncompatibleException("The stand-in provider has no " + informationType);
        }
    }
}
