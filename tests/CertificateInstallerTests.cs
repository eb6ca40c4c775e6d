/*
 * Runs the installer's Main in a fresh temporary folder laid out with ROOT, CA, AddressBook and
 * AddressBookRemove subfolders, then checks the current user's certificate stores and the texts of
 * the message boxes it showed. The constructor removes the three test certificates from the three
 * stores, so every test starts from stores without them. Run answers each dialog from a Windows
 * Forms timer while Main blocks. Dispose restores the working directory that Run changes and
 * deletes the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Xunit;

// The current directory, the program's static fields and the user's stores are process-wide:
// all tests stay in this one class, so xunit runs them one at a time.
public class CertificateInstallerTests : IDisposable
{
    private const string Success = "Сертификаты установлены успешно";
    /// <summary>
    /// A failure report is this header followed by one line per failed step, each ending in a
    /// newline.
    /// </summary>
    private const string Failure = "В ходе установки возникли следующие события:\n";
    private const string RootLine = "-Ошибка при установке сертификатов в хранилище доверенных корневых центров сертификации\n";
    private const string IntermediateLine = "-Ошибка при установке сертификатов в хранилище промежуточных центров сертификации\n";

    /// <summary>
    /// Resolved against the base directory, not the working directory, because Run moves the
    /// working directory into dir.
    /// </summary>
    private static readonly string Certs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certs");
    private static readonly X509Certificate2 RootCert = new X509Certificate2(Path.Combine(Certs, "root.cer"));
    private static readonly X509Certificate2 CaCert = new X509Certificate2(Path.Combine(Certs, "ca.cer"));
    private static readonly X509Certificate2 BookCert = new X509Certificate2(Path.Combine(Certs, "book.cer"));

    /// <summary>
    /// xunit builds a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    /// <summary>
    /// Captured before Run changes it, so that Dispose can put it back.
    /// </summary>
    private readonly string startDir = Environment.CurrentDirectory;

    public CertificateInstallerTests()
    {
        Directory.CreateDirectory(dir);
        foreach (StoreName name in new[] { StoreName.Root, StoreName.CertificateAuthority, StoreName.AddressBook })
        {
            X509Store store = new X509Store(name);
            store.Open(OpenFlags.ReadWrite);
            store.RemoveRange(new X509Certificate2Collection(new[] { RootCert, CaCert, BookCert }));
            store.Close();
        }
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = startDir;
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// A null cert writes a file that is not a certificate, which makes that folder's install step
    /// fail.
    /// </summary>
    private void Put(string folder, string fileName, string cert)
    {
        Directory.CreateDirectory(Path.Combine(dir, folder));
        string target = Path.Combine(dir, folder, fileName);
        if (cert == null)
        {
            File.WriteAllText(target, "not a certificate");
        }
        else
        {
            File.Copy(Path.Combine(Certs, cert), target);
        }
    }

    /// <summary>Starts the program in dir and answers its confirm dialog; returns the texts of the
    /// message boxes shown, each answered as it opens.</summary>
    private List<string> Run(DialogResult confirmAnswer)
    {
        List<string> shown = new List<string>();
        // A Windows Forms timer ticks on the UI thread, so it fires while Main's modal dialogs
        // pump messages.
        Timer timer = new Timer { Interval = 50 };
        timer.Tick += delegate
        {
            foreach (Form form in Application.OpenForms)
            {
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                // The DialogResult check keeps a box that is closing from being recorded twice,
                // and the return answers at most one box per tick.
                if (text != null && form.Visible && form.DialogResult == DialogResult.None)
                {
                    shown.Add((string)text.GetValue(form));
                    // The first box is the confirmation and gets confirmAnswer; every later box
                    // gets OK.
                    form.DialogResult = shown.Count == 1 ? confirmAnswer : DialogResult.OK;
                    return;
                }
            }
        };
        // The program finds its certificate folders relative to the working directory.
        Environment.CurrentDirectory = dir;
        timer.Start();
        try
        {
            Program.Main(new string[0]);
        }
        finally
        {
            // Disposed even if Main throws, so no tick fires after the run.
            timer.Dispose();
        }
        return shown;
    }

    private static bool InStore(StoreName name, X509Certificate2 cert)
    {
        X509Store store = new X509Store(name);
        store.Open(OpenFlags.ReadOnly);
        // validOnly is false, so test certificates that don't chain to a trusted root are still
        // found.
        bool found = store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count > 0;
        store.Close();
        return found;
    }

    [Fact]
    public void AnsweringNoTouchesNoStoreAndShowsNothingMore()
    {
        Put("ROOT", "root.cer", "root.cer");
        Put("CA", "ca.cer", "ca.cer");
        Put("AddressBook", "book.cer", "book.cer");

        // Answering No must end the run with the confirmation as the only box.
        Assert.Single(Run(DialogResult.No));
        Assert.False(InStore(StoreName.Root, RootCert));
        Assert.False(InStore(StoreName.CertificateAuthority, CaCert));
        Assert.False(InStore(StoreName.AddressBook, BookCert));
    }

    [Fact]
    public void AnsweringYesInstallsEachFolderThenRemovesAddressBookRemoveAndReportsSuccess()
    {
        Put("ROOT", "root.cer", "root.cer");
        Put("CA", "ca.cer", "ca.cer");
        Put("AddressBook", "book.cer", "book.cer");
        // ca.cer is both installed from AddressBook and listed in AddressBookRemove, so its
        // absence afterwards shows that removal runs after installation.
        Put("AddressBook", "ca.cer", "ca.cer");
        Put("AddressBookRemove", "ca.cer", "ca.cer");

        Assert.Equal(Success, Run(DialogResult.Yes)[1]);
        Assert.True(InStore(StoreName.Root, RootCert));
        Assert.True(InStore(StoreName.CertificateAuthority, CaCert));
        Assert.True(InStore(StoreName.AddressBook, BookCert));
        Assert.False(InStore(StoreName.AddressBook, CaCert));
    }

    [Fact]
    public void FailedRootAndIntermediateStepsEachAddALineAndKeepEarlierCertificates()
    {
        // There is no ROOT folder, so the root step fails; in CA, a.cer sorts before the bad
        // b.txt, so CaCert is installed before that step fails.
        Put("CA", "a.cer", "ca.cer");
        Put("CA", "b.txt", null);
        Put("AddressBook", "book.cer", "book.cer");

        Assert.Equal(Failure + RootLine + IntermediateLine, Run(DialogResult.Yes)[1]);
        Assert.True(InStore(StoreName.CertificateAuthority, CaCert));
        Assert.True(InStore(StoreName.AddressBook, BookCert));
    }

    [Fact]
    public void FailedAddressBookStepsAddNoLine()
    {
        Put("ROOT", "root.cer", "root.cer");
        Put("CA", "ca.cer", "ca.cer");
        // An AddressBook failure still yields the success text, so those steps report nothing.
        Put("AddressBook", "a.txt", null);

        Assert.Equal(Success, Run(DialogResult.Yes)[1]);
    }
}
