/*
 * A WinForms panel for choosing one of three plans, entering a receipt email, paying, checking
 * subscription status, and saving or restoring an access file built with a user password. Every
 * AccessApi call runs on a worker thread through Task.Run, and a shared busy flag plus Buttons
 * keep the controls disabled until the call ends. RefreshAccess is the central path: it loads
 * current plan prices, refreshes access status and, when the api reports an active subscription,
 * provisions a config, hands it to the install callback and then marks it saved. It runs the first
 * time the panel becomes visible (unless previewing) and after each pay, restore or manual check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BadassVpn
{
    public sealed class AccessPanel : UserControl
    {
        private readonly AccessApi api;
        /// <summary>
        /// Awaited before api.Saved is called, so an install failure skips marking the config saved
        /// and ends up in Error.
        /// </summary>
        private readonly Func<SafeConfig, Task> install;
        private readonly Action ready;
        /// <summary>
        /// When true, RefreshAccess returns at once, so prices and status keep their built-in
        /// placeholder text.
        /// </summary>
        private readonly bool preview;
        private readonly ComboBox plans = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
        private readonly TextBox email = new TextBox { Width = 420, MaxLength = 254 };
        private readonly Label message = new Label { AutoSize = true, MaximumSize = new Size(560, 0), Text = "Оплата пока не подключена." };
        private readonly Button pay = new GrayButton { Text = "ОПЛАТИТЬ", Width = 420, Height = 48, Enabled = false };
        private readonly Button check = new GrayButton { Text = "ПРОВЕРИТЬ СТАТУС / ПОЛУЧИТЬ ДОСТУП", Width = 420, Height = 48 };
        private readonly Button connect = new GrayButton { Text = "ПЕРЕЙТИ К ПОДКЛЮЧЕНИЮ", Width = 420, Height = 48, Visible = false };
        private readonly Button backup = new GrayButton { Text = "СОХРАНИТЬ ДОСТУП", Width = 420, Height = 42 };
        private readonly Button restore = new GrayButton { Text = "ВОССТАНОВИТЬ ПОКУПКУ", Width = 420, Height = 42 };
        private readonly Func<bool> canRestore;
        private readonly Label subscription = new Label { AutoSize = true, Text = "Подписка не активна" };
        /// <summary>
        /// Index-aligned with the plans combo items: item n is bought as Ids[n], and RefreshAccess
        /// rewrites item n from the server entry whose id is Ids[n].
        /// </summary>
        private static readonly string[] Ids = { "month", "quarter", "year" };
        /// <summary>
        /// busy blocks re-entry into RefreshAccess and pay; available only becomes true from the
        /// server flag and is cleared by every Error; loaded makes the visibility-triggered refresh
        /// run once.
        /// </summary>
        private bool busy, available, test, loaded;
        public AccessPanel(AccessApi api, Func<SafeConfig, Task> install, Action ready, bool preview, Func<bool> canRestore = null)
        {
            this.api = api;
            this.install = install;
            this.ready = ready;
            this.preview = preview;
            this.canRestore = canRestore ?? (() => true);
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(32, 32, 32);
            ForeColor = Color.White;
            FlowLayoutPanel root = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(20) };
            Controls.Add(root);
            plans.Items.AddRange(new object[] { "1 месяц — 149 ₽", "3 месяца — 399 ₽", "1 год — 1 290 ₽" });
            plans.SelectedIndex = 0;
            foreach (Control control in new Control[] { new Label { Text = "ТАРИФЫ", Font = new Font("Segoe UI", 18), AutoSize = true }, subscription, message, plans, new Label { Text = "Email для чека", AutoSize = true }, email, pay, check, connect, backup, restore, new Label { Text = "Сохраните файл доступа и пароль от него: они восстановят покупку после переустановки. Не передавайте файл и пароль другим людям.", MaximumSize = new Size(560, 0), AutoSize = true }, new Label { Text = "Разовая оплата для этого устройства, без автосписаний. Данные карты вводятся в форме ЮKassa.", MaximumSize = new Size(560, 0), AutoSize = true } })
            { control.Margin = new Padding(0, 0, 0, 16); root.Controls.Add(control); }
            foreach (Button button in new[] { pay, check, connect, backup, restore }) { button.FlatStyle = FlatStyle.Flat; button.BackColor = Color.FromArgb(52, 52, 52); button.ForeColor = Color.White; }
            var stored = api.Pending();
            // Restores a pending checkout; Array.IndexOf gives -1 for an unknown plan id, so
            // Math.Max falls back to the first plan, while "quarter" selects index 1.
            if (stored != null) { var n = Array.IndexOf(Ids, AccessApi.Text(stored, "plan_id")); plans.SelectedIndex = Math.Max(0, n); email.Text = AccessApi.Text(stored, "email"); }
            // loaded is set before the await, so a hide/show during the first refresh does not
            // start a second one.
            VisibleChanged += async (_, __) => { if (Visible && !this.preview && !loaded) { loaded = true; await RefreshAccess(); } };
            email.TextChanged += (_, __) => Buttons();
            check.Click += async (_, __) =>
            {
                await RefreshAccess();
                // The panel can be disposed while the refresh is awaited, hence the check before
                // showing the result.
                if (!IsDisposed) MessageBox.Show(FindForm(), subscription.Text + "\n\n" + message.Text, "BADASS VPN");
            };
            connect.Click += (_, __) => ready();
            backup.Click += async (_, __) =>
            {
                using (RecoveryPassword form = new RecoveryPassword(false))
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Доступ BADASS (*.badass)|*.badass", FileName = "BADASS-access.badass" })
                {
                    // Cancelling either dialog returns before busy is touched, so nothing needs
                    // resetting.
                    if (form.ShowDialog(FindForm()) != DialogResult.OK || dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                    string pass = form.Value; busy = true; Buttons();
                    // Only Backup runs off the UI thread; the file is written after it returns.
                    try { byte[] data = await Task.Run(() => api.Backup(pass)); File.WriteAllBytes(dialog.FileName, data); message.Text = "Файл доступа сохранён. Храните пароль отдельно от файла."; }
                    catch (Exception error) { Error(error); }
                    finally { busy = false; Buttons(); }
                }
            };
            restore.Click += async (_, __) =>
            {
                // Checked before any dialog opens; the default callback always allows restore.
                if (!this.canRestore()) { message.Text = "Отключите VPN перед восстановлением покупки."; return; }
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Доступ BADASS (*.badass)|*.badass", CheckFileExists = true })
                using (RecoveryPassword form = new RecoveryPassword(true))
                {
                    if (dialog.ShowDialog(FindForm()) != DialogResult.OK || form.ShowDialog(FindForm()) != DialogResult.OK) return;
                    if (MessageBox.Show(FindForm(), "Заменить доступ в этом приложении данными из сохранённого файла?", "BADASS VPN", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                    string pass = form.Value; busy = true; Buttons();
                    try
                    {
                        // Files over RecoveryBackup.Limit (128 KiB) are rejected before being read
                        // into memory.
                        FileInfo info = new FileInfo(dialog.FileName); if (info.Length > RecoveryBackup.Limit) throw new AccessProblem("Файл доступа слишком большой.");
                        byte[] data = File.ReadAllBytes(dialog.FileName);
                        await Task.Run(() => api.Restore(data, pass));
                        message.Text = "Доступ восстановлен. Проверяем подписку…";
                    }
                    catch (Exception error) { Error(error); } finally { busy = false; Buttons(); }
                    // Runs even when the restore failed, and only after busy is cleared, since
                    // RefreshAccess returns early while busy; its messages then replace the
                    // restore message.
                    await RefreshAccess();
                }
            };
            pay.Click += async (_, __) =>
            {
                // Repeats the Buttons conditions in case a click arrives while the state is
                // changing.
                if (busy || !available) return; busy = true; Buttons();
                try
                {
                    string selected = Ids[plans.SelectedIndex], receipt = email.Text.Trim();
                    var checkout = await Task.Run(() => api.Checkout(selected, receipt));
                    string token = AccessApi.Text(checkout, "confirmation_token");
                    // The token must be "ct-" followed by 5 to 256 letters, digits, underscores or
                    // hyphens; any other value skips the payment window without a message.
                    if (Regex.IsMatch(token, @"\Act-[a-zA-Z0-9_-]{5,256}\z")) using (CheckoutForm form = new CheckoutForm(token)) form.ShowDialog(FindForm());
                }
                catch (Exception error) { Error(error); } finally { busy = false; Buttons(); }
                // Picks up the payment outcome after the window closes; placed after finally so
                // busy is already false.
                await RefreshAccess();
            };
            Buttons();
        }
        public async Task RefreshAccess()
        {
            // A manual check during another operation therefore just reports the current texts.
            if (busy || preview) return;
            busy = true; message.Text = "Проверяем платёж и доступ…"; Buttons();
            try
            {
                var settings = await Task.Run(() => api.Plans()); this.available = AccessApi.Flag(settings, "payments_available"); this.test = AccessApi.Text(settings, "mode") == "test"; message.Text = AccessApi.Text(settings, "message");
                object rawPlans; object[] plans = settings.TryGetValue("plans", out rawPlans) ? rawPlans as object[] : null;
                // Exactly three plans are required, matching Ids; anything else aborts the refresh
                // and leaves payment disabled through Error.
                if (plans == null || plans.Length != Ids.Length) throw new AccessProblem("Не удалось получить актуальные тарифы.");
                for (int n = 0; n < Ids.Length; n++)
                {
                    // Scans every item; if two entries share an id, the last one wins.
                    Dictionary<string, object> entry = null; foreach (object item in plans) { var container = item as Dictionary<string, object>; if (container != null && AccessApi.Text(container, "id") == Ids[n]) entry = container; }
                    // Amount is parsed with invariant culture and must be positive; "1290.00"
                    // shows as 1290 and "399.5" as 399.5, since "0.##" drops trailing zeros and
                    // keeps at most two decimals.
                    decimal amount; if (entry == null || !decimal.TryParse(AccessApi.Text(entry, "amount"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out amount) || amount <= 0) throw new AccessProblem("Не удалось получить актуальные тарифы.");
                    // Replacing the item in place keeps the user's SelectedIndex.
                    this.plans.Items[n] = AccessApi.Text(entry, "title") + " — " + amount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " ₽";
                }
                Dictionary<string, object> access = await Task.Run(() => api.Refresh());
                // Precedence: owner test access, then active with test payment, then active;
                // connect is hidden until provisioning succeeds again.
                subscription.Text = AccessApi.Flag(access, "owner_test_access") ? "Тестовый доступ владельца активен (1 час)" : AccessApi.Flag(access, "active") ? (AccessApi.Flag(access, "test") ? "Тестовая оплата подтверждена. VPN-доступ для этого устройства не включён." : "Подписка активна") : "Подписка не активна"; connect.Visible = false;
                // Provisioning depends on api.Active, not on the flags shown above, and connect
                // appears only after install and Saved both complete.
                if (api.Active) { SafeConfig config = await Task.Run(() => api.Provision()); await install(config); api.Saved(config); connect.Visible = true; message.Text = "Доступ получен. Можно подключаться."; }
            }
            catch (Exception error) { Error(error); } finally { busy = false; Buttons(); }
        }
        /// <summary>
        /// Non-AccessProblem errors get a generic text warning not to pay twice for an order
        /// already paid; available becomes true again only after a successful refresh.
        /// </summary>
        private void Error(Exception error) { available = false; message.Text = error is AccessProblem ? error.Message : "Не удалось проверить доступ. Уже оплаченный заказ не оплачивайте повторно."; }
        private void Buttons()
        {
            // Called from finally blocks after awaits, when the control may already be disposed.
            if (IsDisposed) return;
            pay.Enabled = available && !busy && Regex.IsMatch(email.Text.Trim(), @"\A[^\s@]+@[^\s@]+\.[^\s@]+\z");
            pay.Text = test ? "ТЕСТОВАЯ ОПЛАТА БЕЗ СПИСАНИЯ" : "ОПЛАТИТЬ ЧЕРЕЗ ЮKASSA";
            check.Enabled = backup.Enabled = restore.Enabled = !busy; plans.Enabled = email.Enabled = !busy;
        }
    }
}
