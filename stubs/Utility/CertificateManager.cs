// Device stand-in for Utility.CertificateManager, Millewin's smart-card certificate picker: a Windows Forms list
// of the user's store certificates that have a private key; null when there is none or nothing is chosen.
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace Utility
{
    public enum enTipoCertificato
    {
        Firma
    }

    public static class CertificateManager
    {
        public static X509Certificate2 GetCertificateWithGui(enTipoCertificato tipoCertificato)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            List<X509Certificate2> certificati = store.Certificates.Cast<X509Certificate2>().Where(c => c.HasPrivateKey).ToList();
            store.Close();
            if (certificati.Count == 0)
            {
                return null;
            }

            using (Form form = new Form())
            {
                ListBox lista = new ListBox { Dock = DockStyle.Fill };
                lista.Items.AddRange(certificati.Select(c => (object)(c.Subject + " (" + c.SerialNumber + ")")).ToArray());
                lista.SelectedIndex = 0;
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                form.Text = "Certificato di " + tipoCertificato;
                form.TopMost = true;
                form.Width = 600;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.AcceptButton = ok;
                form.Controls.Add(lista);
                form.Controls.Add(ok);
                return form.ShowDialog() == DialogResult.OK ? certificati[lista.SelectedIndex] : null;
            }
        }
    }
}
