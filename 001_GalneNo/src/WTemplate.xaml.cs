/*
 * A small picker window: each of two buttons raises OnTemplate with the full path of one fixed
 * .upt file in the presave folder beside the executable, then closes, while Exit closes without
 * raising it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace GalneNo
{
    /// <summary>
    /// Логика взаимодействия для WTemplate.xaml
    /// </summary>
    public partial class WTemplate : Window
    {
        public WTemplate()
        {
            InitializeComponent();
        }
        public delegate void Ontemplate(string tfilename);
        public event Ontemplate OnTemplate;
        String ftemp1 = AppDomain.CurrentDomain.BaseDirectory + "\\presave\\temp1.upt";
        String ftemp2 = AppDomain.CurrentDomain.BaseDirectory + "\\presave\\temp2.upt";

        private void T1_Click(object sender, RoutedEventArgs e)
        {
            // The null check skips the call when nobody has subscribed, and the window still
            // closes.
            if (OnTemplate != null)
                OnTemplate(this.ftemp1);
            this.Close();
        }

        private void T2_Click(object sender, RoutedEventArgs e)
        {
            if (OnTemplate != null)
                OnTemplate(this.ftemp2);
            this.Close();
        }

        private void Exit(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
