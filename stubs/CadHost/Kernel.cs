// Stand-in of the CAD host (not the host itself): the kernel's info types that the plug-in reads.
using System;
using System.Collections.Generic;

namespace CADLibKernel
{
    public class CLibObjectInfo
    {
        public int idObject;
        public int idParentObject;
        public int idObjectCategory;
        public Guid UID;
        public string Name;

        public CLibObjectInfo()
        {
        }

        public CLibObjectInfo(string name)
        {
            Name = name;
        }

        public bool IsRoot => idParentObject == 0;

        // Two infos of one stored object are equal, as the rows they were read from are.
        public override bool Equals(object obj) =>
            ReferenceEquals(this, obj) || obj is CLibObjectInfo other && idObject != 0 && other.idObject == idObject;

        public override int GetHashCode() => idObject;

        public override string ToString() => Name;
    }

    public class CLibParamDefInfo
    {
        public int midParamDef;
        public string mstrName;
        public string mstrCaption;
        /// <summary>2 whole number, 3 real number, 16 text.</summary>
        public int midType;
        public int midMeasureUnit;
        public int midMeasureUnitBase;
        public string mstrDefaultValue;
        public string mstrDefaultValueComment;
        public List<CLibParamCategoryInfo> mCategories = new List<CLibParamCategoryInfo>();
    }

    public class CLibParamCategoryInfo
    {
        public string mstrName;
    }

    public class CLibCategoryInfo
    {
        public int idCategory;
        public string mSysName;
    }

    public class CLibCategoryFullInfo
    {
        public string mSysName;
        public string mCaption;
    }

    /// <summary>One condition of a filter: a parameter id (or the built-in field -2, the object's
    /// category caption), an operator "=", "!=" or "задан" (has a value), and a value.</summary>
    public class CLibFilterItem
    {
        public readonly int idParamDef;
        public readonly string Operation;
        public readonly string Value;

        public CLibFilterItem(int idParamDef, string operation, string value)
        {
            this.idParamDef = idParamDef;
            Operation = operation;
            Value = value;
        }
    }

    /// <summary>Conditions that all must hold; without children only top-level objects pass.</summary>
    public class CLibFilter
    {
        internal List<CLibFilterItem> Items;
        internal bool WithChildren;
    }

    public class DataFile
    {
        public string name;
        public string category;
        public byte[] Data;
        public Guid UID;
    }

    public class CLibObjectData
    {
        public List<DataFile> Files = new List<DataFile>();
    }
}
