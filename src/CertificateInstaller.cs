/*
 * Asks the user in a Yes/No dialog whether to install CA certificates. If the answer passes the
 * check against Yes, it walks four subfolders of the process's working directory in a fixed order.
 * Certificate files in ROOT are added to the current user's Root store, files in CA to the
 * CertificateAuthority store and files in AddressBook to the AddressBook store, while files in
 * AddressBookRemove are removed from that same AddressBook store. Every member access on the COM
 * objects, the enumerators and each X509Store is a late-bound JScript call run by one engine,
 * which Program.Main creates and pushes before calling InstallCertificates. Each step has its own
 * try block, so a failure ends only that step, and a final message box is chosen from the
 * accumulated errors text.
 */
using System;
using Microsoft.JScript;
using Microsoft.JScript.Vsa;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Global scope for the JScript engine whose one method does all the work; every conversion and
/// late-bound call passes this.engine, so an instance must be built from a scope that already
/// carries an engine.
/// </summary>
[System.Runtime.CompilerServices.CompilerGlobalScopeAttribute()]
public class CertificateInstaller : Microsoft.JScript.GlobalScope
{
    /// <summary>
    /// The JScript-style globals below hold state between the steps. FolderPath, store, cert, Folder
    /// and FileEnumerator are reused and overwritten by each store step in turn.
    /// </summary>
    public static object ConfirmAnswer;
    
    /// <summary>
    /// COM WScript.Shell instance, created only after the user confirms and used only to read
    /// CurrentDirectory.
    /// </summary>
    public static object WSHShell;
    
    /// <summary>
    /// COM Scripting.FileSystemObject whose GetFolder opens each subfolder by its full path.
    /// </summary>
    public static object FileSystemObject;
    
    /// <summary>
    /// Working directory read once; each step appends a backslash and its subfolder name, so a Path
    /// of X gives FolderPath X\ROOT, X\CA, X\AddressBook and X\AddressBookRemove in turn.
    /// </summary>
    public static object Path;
    
    /// <summary>
    /// Message text reset to empty before the first step; the root and CA catch blocks each append
    /// one line ending in a newline, so failures in both give two lines.
    /// </summary>
    public static object errors;
    
    public static object FolderPath;
    
    public static object Folder;
    
    public static object FileEnumerator;
    
    public static object store;
    
    public static object cert;
    
    /// <summary>
    /// These four hold the JScript value of each step's exception; they are set only inside the
    /// matching catch block and stay null when that step succeeds.
    /// </summary>
    public static object RootStoreException;
    
    public static object IntermediateStoreException;
    
    public static object AddressBookException;
    
    public static object AddressBookRemoveException;
    
    /// <summary>
    /// Passes both the parent scope and its engine to the base scope, so this.engine below is the
    /// engine that Main created.
    /// </summary>
    public CertificateInstaller(Microsoft.JScript.GlobalScope parentScope) : 
            base(parentScope, parentScope.engine)
    {
    }
    
    /// <summary>
    /// Does the whole confirmation, install and report sequence, and returns null on every path,
    /// including when the user declines.
    /// </summary>
    public object InstallCertificates()
    {
        // Makes these namespaces visible to the engine, since the members used below are resolved
        // by name at runtime rather than at compile time.
        Microsoft.JScript.Import.JScriptImport("System.Windows.Forms", this.engine);
        Microsoft.JScript.Import.JScriptImport("Accessibility", this.engine);
        Microsoft.JScript.Import.JScriptImport("System.Security.Cryptography.X509Certificates", this.engine);
        // Operator object used once below to compare the dialog result with DialogResult.Yes; its
        // outcome decides whether anything beyond the dialog runs.
        Microsoft.JScript.Equality answerCheck = new Microsoft.JScript.Equality(53);
        // Each LateBinding holds only a member name; its obj is pointed at a target right before
        // each use, and the name is looked up at call time. Each step gets its own set, so a
        // lookup failure surfaces as an exception inside that step's try block.
        Microsoft.JScript.LateBinding currentDirectory = new Microsoft.JScript.LateBinding("CurrentDirectory");
        Microsoft.JScript.LateBinding rootGetFolder = new Microsoft.JScript.LateBinding("GetFolder");
        Microsoft.JScript.LateBinding rootFiles = new Microsoft.JScript.LateBinding("files");
        Microsoft.JScript.LateBinding rootOpen = new Microsoft.JScript.LateBinding("Open");
        Microsoft.JScript.LateBinding rootAtEnd = new Microsoft.JScript.LateBinding("atEnd");
        Microsoft.JScript.LateBinding rootMoveNext = new Microsoft.JScript.LateBinding("moveNext");
        Microsoft.JScript.LateBinding rootItem = new Microsoft.JScript.LateBinding("item");
        Microsoft.JScript.LateBinding rootAdd = new Microsoft.JScript.LateBinding("Add");
        Microsoft.JScript.LateBinding rootClose = new Microsoft.JScript.LateBinding("Close");
        Microsoft.JScript.LateBinding caGetFolder = new Microsoft.JScript.LateBinding("GetFolder");
        Microsoft.JScript.LateBinding caFiles = new Microsoft.JScript.LateBinding("files");
        Microsoft.JScript.LateBinding caOpen = new Microsoft.JScript.LateBinding("Open");
        Microsoft.JScript.LateBinding caAtEnd = new Microsoft.JScript.LateBinding("atEnd");
        Microsoft.JScript.LateBinding caMoveNext = new Microsoft.JScript.LateBinding("moveNext");
        Microsoft.JScript.LateBinding caItem = new Microsoft.JScript.LateBinding("item");
        Microsoft.JScript.LateBinding caAdd = new Microsoft.JScript.LateBinding("Add");
        Microsoft.JScript.LateBinding caClose = new Microsoft.JScript.LateBinding("Close");
        Microsoft.JScript.LateBinding bookGetFolder = new Microsoft.JScript.LateBinding("GetFolder");
        Microsoft.JScript.LateBinding bookFiles = new Microsoft.JScript.LateBinding("files");
        Microsoft.JScript.LateBinding bookOpen = new Microsoft.JScript.LateBinding("Open");
        Microsoft.JScript.LateBinding bookAtEnd = new Microsoft.JScript.LateBinding("atEnd");
        Microsoft.JScript.LateBinding bookMoveNext = new Microsoft.JScript.LateBinding("moveNext");
        Microsoft.JScript.LateBinding bookItem = new Microsoft.JScript.LateBinding("item");
        Microsoft.JScript.LateBinding bookAdd = new Microsoft.JScript.LateBinding("Add");
        Microsoft.JScript.LateBinding bookClose = new Microsoft.JScript.LateBinding("Close");
        // Same eight-member pattern as the other steps, except that Remove takes the place of Add.
        Microsoft.JScript.LateBinding removeGetFolder = new Microsoft.JScript.LateBinding("GetFolder");
        Microsoft.JScript.LateBinding removeFiles = new Microsoft.JScript.LateBinding("files");
        Microsoft.JScript.LateBinding removeOpen = new Microsoft.JScript.LateBinding("Open");
        Microsoft.JScript.LateBinding removeAtEnd = new Microsoft.JScript.LateBinding("atEnd");
        Microsoft.JScript.LateBinding removeMoveNext = new Microsoft.JScript.LateBinding("moveNext");
        Microsoft.JScript.LateBinding removeItem = new Microsoft.JScript.LateBinding("item");
        Microsoft.JScript.LateBinding removeRemove = new Microsoft.JScript.LateBinding("Remove");
        Microsoft.JScript.LateBinding removeClose = new Microsoft.JScript.LateBinding("Close");
        // Compares the errors text with the empty string to choose which final message box is
        // shown.
        Microsoft.JScript.Equality errorsCheck = new Microsoft.JScript.Equality(54);
        // Warning dialog with Yes and No buttons; the result is kept in ConfirmAnswer, and when
        // the check below fails the method returns null without touching any store.
        ConfirmAnswer = System.Windows.Forms.MessageBox.Show("Данная программа установит сертификаты УЦ на ваш компьютер. Вы хотите продолжить?",
                        "Установка сертификатов", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning);
        if (answerCheck.EvaluateEquality(ConfirmAnswer, System.Windows.Forms.DialogResult.Yes))
        {
            // The COM objects are created only after confirmation, so declining never instantiates
            // them.
            WSHShell = Microsoft.JScript.GlobalObject.ActiveXObject.CreateInstance(new object[] {
                        "WScript.Shell"});
            FileSystemObject = Microsoft.JScript.GlobalObject.ActiveXObject.CreateInstance(new object[] {
                        "Scripting.FileSystemObject"});
            // Reads the shell's CurrentDirectory property, so the certificate folders are found
            // relative to the working directory the process was started in.
            currentDirectory.obj = Microsoft.JScript.Convert.ToObject(WSHShell, this.engine);
            Path = currentDirectory.GetNonMissingValue();
            errors = "";
            try
            {
                // Root step; it runs first and its result does not gate the later steps.
                FolderPath = Microsoft.JScript.Convert.ToString(Path, true) + "\\ROOT";
                rootGetFolder.obj = Microsoft.JScript.Convert.ToObject(FileSystemObject, this.engine);
                // GetFolder throws when the folder does not exist, which sends control to the
                // catch before any store for this step is created.
                Folder = rootGetFolder.Call(new object[] {
                                FolderPath}, false, false, this.engine);
                rootFiles.obj = Microsoft.JScript.Convert.ToObject(Folder, this.engine);
                // JScript Enumerator over the folder's files collection, driven by atEnd, item and
                // moveNext; for an empty folder atEnd is true at once, so the store is opened and
                // closed with nothing added.
                FileEnumerator = Microsoft.JScript.GlobalObject.Enumerator.CreateInstance(new object[] {
                                        rootFiles.GetNonMissingValue()});
                // An X509Store built from only a StoreName targets the current user's store;
                // ReadWrite is opened because Add changes the store.
                store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.Root);
                rootOpen.obj = Microsoft.JScript.Convert.ToObject(store, this.engine);
                rootOpen.Call(new object[] {
                            System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite}, false, false, this.engine);
                // Loop ends only when atEnd reports true; moveNext at the bottom advances to the
                // next file.
                while (true)
                {
                    rootAtEnd.obj = Microsoft.JScript.Convert.ToObject(FileEnumerator, this.engine);
                    if (Microsoft.JScript.Convert.ToBoolean(rootAtEnd.Call(new object[0], false, false, this.engine), true))
                    {
                        break;
                    }

                    rootItem.obj = Microsoft.JScript.Convert.ToObject(FileEnumerator, this.engine);
                    // The file object from item is converted to a string, and the X509Certificate2
                    // string constructor treats it as a file name. A file that cannot be loaded
                    // throws here, leaving earlier certificates of this step in the store and
                    // skipping the rest of the folder.
                    cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Microsoft.JScript.Convert.ToString(rootItem.Call(new object[0], false, false, this.engine), true));
                    rootAdd.obj = Microsoft.JScript.Convert.ToObject(store, this.engine);
                    rootAdd.Call(new object[] {
                                cert}, false, false, this.engine);
                    rootMoveNext.obj = Microsoft.JScript.Convert.ToObject(FileEnumerator, this.engine);
                    rootMoveNext.Call(new object[0], false, false, this.engine);
                }
                // Closing on the success path; the catch block repeats this for the failure path.
                rootClose.obj = Microsoft.JScript.Convert.ToObject(store, this.engine);
                rootClose.Call(new object[0], false, false, this.engine);
            }
            
            catch (System.Exception exception)
            {
                RootStoreException = Microsoft.JScript.Try.JScriptExceptionValue(exception, this.engine);
                // A file that cannot be read leaves the store open; it is closed here. Closing an
                // earlier step's store again, when this one failed before opening its own, does nothing.
                if (store != null)
                {
                    rootClose.obj = Microsoft.JScript.Convert.ToObject(store, this.engine);
                    rootClose.Call(new object[0], false, false, this.engine);
                }
                // Adds a line for a root-store failure; any failure in this step, from a missing
                // folder to a bad file, produces the same single line.
                errors = Microsoft.JScript.Plus.DoOp(Microsoft.JScript.Convert.ToString(errors, true), "-Ошибка при установке сертификатов в хранилище доверенных корневых центров сертификации\n");
            }
            
            try
            {
                // CA step, run whether or not the root step failed; it rebinds FolderPath, Folder,
                // FileEnumerator and store.
                FolderPath = Microsoft.JScript.Convert.ToString(Path, true) + "\\CA";
                caGetFolder.obj = Microsoft.JScript.Convert.ToObject(FileSystemObject, this.engine);
                Folder = caGetFolder.Call(new object[] {
                                FolderPath}, false, false, this.engine);
                caFiles.obj = Microsoft.JScript.Convert.ToObject(Folder, this.engine);
                FileEnumerator = Microsoft.JScript.GlobalObject.Enumerator.CreateInstance(new object[] {
                                        caFiles.GetNonMissingValue()});
                // CertificateAuthority is the intermediate authority store, opened for the current
                // user like the Root store.
                store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.CertificateAuthority);
                caOpen.obj = Microsoft.JScript.Convert.ToObject(store, this.engine);
                caOpen.Call(new object[] {
                            System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite}, false, false, this.engine);
                while (true)
                {
                    caAtEnd.obj = Microsoft.JScript.Convert.ToObject(FileEnumerator, this.engine);
                    if (Microsoft.JScript.Convert.ToBoolean(caAtEnd.Call(new object[0], false, false, this.engine), true))
                    {
                        break;
                    }

                    caItem.obj = Microsoft.JScript.Convert.ToObject(FileEnumerator, this.engine);
                    cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Microsoft.JScript.Convert.ToString(caItem.Call(new object[0], false, false, this.engine), true));
                    caAdd.obj = Microsoft.JScript.Convert.ToObject(store, this.engine);
                    caAdd.Call(new object[] {
                                cert}, false, false, this.engine);
                    caMoveNext.obj = Microsoft.JScript.Convert.ToObject(FileEnumerator, this.engine);
                    caMoveNext.Call(new object[0], false, false, this.engine);
                }
                caClose.obj = Microsoft.JScript.Convert.ToObject(store, this.engine);
                caClose.Call(new object[0], false, false, this.engine);
            }
            
            catch (System.Exception exception)
            {
                IntermediateStoreException = Microsoft.JScript.Try.JScriptExceptionValue(exception, this.engine);
                if (store != null)
                {
                    caClose.obj = Microsoft.JScript.Convert.ToObject(store, this.engine);
                    caClose.Call(new object[0], false, false, this.engine);
                }
                // Adds a line for an intermediate-store failure after the step's store has been
                // closed.
                errors = Microsoft.JScript.Plus.DoOp(Microsoft.JScript.Convert.ToString(errors, true), "-Ошибка при установке сертификатов в хранилище промежуточных центров сертификации\n");
            }
            
            try
            {
                // AddressBook step, run whatever the earlier steps' outcomes.
                FolderPath = Microsoft.JScript.Convert.ToString(Path, true) + "\\AddressBook";
                bookGetFolder.obj = Microsoft.JScript.Convert.ToObject(FileSystemObject, this.engine);
                Folder = bookGetFolder.Call(new object[] {
                                FolderPath}, false, false, this.engine);
                bookFiles.obj = Microsoft.JScript.Convert.ToObject(Folder, this.engine);
                FileEnumerator = Microsoft.JScript.GlobalObject.Enumerator.CreateInstance(new object[] {
                                        bookFiles.GetNonMissingValue()});
                store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.AddressBook);
                bookOpen.obj = Microsoft.JScript.Convert.ToObject(store, this.engine);
                bookOpen.Call(new object[] {
                            System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite}, false, false, this.engine);
                while (true)
                {
                    bookAtEnd.obj = Microsoft.JScript.Convert.ToObject(FileEnumerator, this.engine);
                    if (Microsoft.JScript.Convert.ToBoolean(bookAtEnd.Call(new object[0], false, false, this.engine), true))
                    {
                        break;
                    }

                    bookItem.obj = Microsoft.JScript.Convert.ToObject(FileEnumerator, this.engine);
                    cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Microsoft.JScript.Convert.ToString(bookItem.Call(new object[0], false, false, this.engine), true));
                    bookAdd.obj = Microsoft.JScript.Convert.ToObject(store, this.engine);
                    bookAdd.Call(new object[] {
                                cert}, false, false, this.engine);
                    bookMoveNext.obj = Microsoft.JScript.Convert.ToObject(FileEnumerator, this.engine);
                    bookMoveNext.Call(new object[0], false, false, this.engine);
                }
                bookClose.obj = Microsoft.JScript.Convert.ToObject(store, this.engine);
                bookClose.Call(new object[0], false, false, this.engine);
            }
            
            catch (System.Exception exception)
            {
                // Records the exception and closes the store but adds nothing to errors, so a
                // failure in this step does not change which final message is shown.
                AddressBookException = Microsoft.JScript.Try.JScriptExceptionValue(exception, this.engine);
                if (store != null)
                {
                    bookClose.obj = Microsoft.JScript.Convert.ToObject(store, this.engine);
                    bookClose.Call(new object[0], false, false, this.engine);
                }
            }
            
            try
            {
                // Removal step; certificates loaded from these files are matched against the
                // AddressBook store and removed.
                FolderPath = Microsoft.JScript.Convert.ToString(Path, true) + "\\AddressBookRemove";
                removeGetFolder.obj = Microsoft.JScript.Convert.ToObject(FileSystemObject, this.engine);
                Folder = removeGetFolder.Call(new object[] {
                                FolderPath}, false, false, this.engine);
                removeFiles.obj = Microsoft.JScript.Convert.ToObject(Folder, this.engine);
                FileEnumerator = Microsoft.JScript.GlobalObject.Enumerator.CreateInstance(new object[] {
                                        removeFiles.GetNonMissingValue()});
                // The same AddressBook store as the previous step, opened again as a new X509Store
                // instance.
                store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.AddressBook);
                removeOpen.obj = Microsoft.JScript.Convert.ToObject(store, this.engine);
                removeOpen.Call(new object[] {
                            System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite}, false, false, this.engine);
                while (true)
                {
                    removeAtEnd.obj = Microsoft.JScript.Convert.ToObject(FileEnumerator, this.engine);
                    if (Microsoft.JScript.Convert.ToBoolean(removeAtEnd.Call(new object[0], false, false, this.engine), true))
                    {
                        break;
                    }

                    removeItem.obj = Microsoft.JScript.Convert.ToObject(FileEnumerator, this.engine);
                    cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Microsoft.JScript.Convert.ToString(removeItem.Call(new object[0], false, false, this.engine), true));
                    removeRemove.obj = Microsoft.JScript.Convert.ToObject(store, this.engine);
                    // Remove is called where the earlier steps call Add; the rest of the loop is
                    // identical.
                    removeRemove.Call(new object[] {
                                cert}, false, false, this.engine);
                    removeMoveNext.obj = Microsoft.JScript.Convert.ToObject(FileEnumerator, this.engine);
                    removeMoveNext.Call(new object[0], false, false, this.engine);
                }
                removeClose.obj = Microsoft.JScript.Convert.ToObject(store, this.engine);
                removeClose.Call(new object[0], false, false, this.engine);
            }
            
            catch (System.Exception exception)
            {
                // As with the previous step, a failure is recorded and the store closed without
                // adding to errors.
                AddressBookRemoveException = Microsoft.JScript.Try.JScriptExceptionValue(exception, this.engine);
                if (store != null)
                {
                    removeClose.obj = Microsoft.JScript.Convert.ToObject(store, this.engine);
                    removeClose.Call(new object[0], false, false, this.engine);
                }
            }

            // One branch shows a header followed by every accumulated error line; the other shows
            // a fixed success text. Both use the same title and icon.
            if (errorsCheck.EvaluateEquality(errors, "")) 
            {
                System.Windows.Forms.MessageBox.Show("В ходе установки возникли следующие события:\n" + Microsoft.JScript.Convert.ToString(errors, true), "Установка сертификатов", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("Сертификаты установлены успешно", "Установка сертификатов", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
        }
        // Reached on every path, including a declined prompt.
        return null;
    }
}

/// <summary>
/// Entry point that builds the JScript engine, runs the installer once and exits.
/// </summary>
public class Program
{
    public static void Main(string[] args)
    {
        // Creates the engine and its global scope, listing by full name the assemblies whose
        // namespaces the installer imports and whose types it binds late.
        Microsoft.JScript.GlobalScope globalScope = Microsoft.JScript.Vsa.VsaEngine.CreateEngineAndGetGlobalScope(true, new System.String[] {
                    "mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089",
                    "System.Windows.Forms, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089",
                    "System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089",
                    "Accessibility, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a",
                    "System.Security, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a"});
        CertificateInstaller installer = new CertificateInstaller(globalScope);
        // The installer is pushed as the engine's current script object before the call and popped
        // afterwards, so the engine's object stack returns to its earlier state.
        globalScope.engine.PushScriptObject(installer);
        installer.InstallCertificates();
        globalScope.engine.PopScriptObject();
    }
}
