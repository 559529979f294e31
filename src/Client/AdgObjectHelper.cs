/*
 * Wraps one AdgObject of the concrete type T and supplies the steps used while reading an object
 * from XML: creating its parent library when needed, creating the object, then applying staged
 * properties. ReadXmlCreate always ends in ReadXmlPostCreate. The ReadXmlContext carries the
 * options and the libraries already created, and it is shared by every object read with it.
 */
using System;
using System.Text;
using CYRIVO.DataGate.Common;
using System.Xml;

namespace CYRIVO.DataGate.Client
{
    abstract class AdgObjectHelper<T> : IDisposable where T : AdgObject
    {
        public AdgObjectHelper(AdgObject helpee)
        {
            // The check here ensures HelpedObject is never null after construction. Passing any
            // other AdgObject subtype throws an ArgumentException that names T.
            if (!(helpee is T))
                throw new ArgumentException(String.Format("expected {0} implementation", typeof(T)), "helpee");

            HelpedObject = helpee as T;
        }

        protected T HelpedObject { get; private set; }
        public virtual bool DatabaseSupportsMultiMember { get { return HelpedObject.Connection.GetSupportsMultiMember(); } }

        public abstract AdgObjectElement SchemaID { get; }

        public void CreateParentLib(ReadXmlContext ctx)
        {
            if (!ctx.IsSet(XmlOptions.CreateObjects))
                return;

            StringBuilder lib, name;
            // lib receives the library part of the object's path. When lib is empty the name has
            // no library, and nothing is created.
            PathUtil.SplitName(HelpedObject.ToString(), out lib, out name);

            string libName = lib.ToString();
            if (libName.Length < 1 || ctx.HasCreatedLib(libName))
                return;

            try
            {
                using (var msgLib = AdgFactory.NewDirectory(HelpedObject.Connection, libName))
                {
                    ctx.InfoL2(HelpedObject, XmlInfoMsgType.CreateDirIfNecessary, libName);
                    msgLib.Create();
                }
            }
            catch (dgException ex) when (ex.Error == dgErrorNumber.dgEmDUPOBJ)
            {
                // ignore
            }
            finally
            {
                // The finally records the library even when Create throws some other error, so
                // later objects in the same context do not try it again.
                ctx.LibCreated(libName);
            }
        }
        public virtual void ReadXmlPostCreate(XmlReader reader, ReadXmlContext ctx)
        {
            if (ctx.IsSet(XmlOptions.CreateObjects))
                HelpedObject.SetAndClearStagedProperties();
        }
        public virtual void ReadXmlCreate(XmlReader reader, ReadXmlContext ctx)
        {
            if (ctx.IsSet(XmlOptions.CreateObjects))
            {
                try
                {
                    ctx.InfoL1(HelpedObject, XmlInfoMsgType.CreateObject, HelpedObject.ToString());
                    HelpedObject.Create();

                    ctx.InfoDbg(HelpedObject, XmlInfoMsgType.ObjectCreated, HelpedObject.ToString());
                }
                catch (dgException ex)
                {
                    // A duplicate is tolerated only when IgnoreDuplicates is set. Any other error,
                    // or a duplicate without that option, propagates.
                    if (ex.Error != dgErrorNumber.dgEmDUPOBJ || !ctx.IsSet(XmlOptions.IgnoreDuplicates))
                    {
                        throw;
                    }
                    ctx.InfoL1(HelpedObject, XmlInfoMsgType.IgnoreExistingObject);
                }
            }
            // This runs whether the object was created or skipped as a duplicate. The base version
            // applies staged properties only under CreateObjects.
            ReadXmlPostCreate(reader, ctx);
        }
        public virtual bool ReadXmlAttributes(XmlReader reader, string newName, ReadXmlContext ctx)
        {
            ctx.InfoDbg(HelpedObject, XmlInfoMsgType.EndReadObjectAttr);
            return true;
        }

        public void Dispose()
        {
            Dispose(true);
        }
        protected virtual void Dispose(bool isDisposing) { }
    }
}
