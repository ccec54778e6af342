using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Reaches the program's own private fields and handlers, as its controls and events reach them,
    /// and runs its windows' messages on the test's thread (Mono queues them on the thread that made
    /// the window).
    /// </summary>
    static class Private
    {
        const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        /// <summary>The field of that name, declared by the owner's type or one of its bases.</summary>
        public static object Field(object owner, string name)
        {
            return FieldOf(owner, name).GetValue(owner);
        }

        /// <summary>Sets the field of that name, as the program's own code sets it.</summary>
        public static void SetField(object owner, string name, object value)
        {
            FieldOf(owner, name).SetValue(owner, value);
        }

        static FieldInfo FieldOf(object owner, string name)
        {
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, Members);
                if (field != null)
                    return field;
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        /// <summary>Calls the method, declared by the owner's type or one of its bases; out arguments come back in the array passed.</summary>
        public static object Call(object owner, string name, params object[] arguments)
        {
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(name, Members);
                if (method != null)
                    return method.Invoke(owner, arguments);
            }
            throw new MissingMethodException(owner.GetType().Name, name);
        }

        /// <summary>
        /// Runs the window's messages until the condition holds, or 30 seconds. The condition is
        /// asked once a second: asked without pause, the service's calls would keep its snapshot
        /// cache from refreshing.
        /// </summary>
        public static void Pump(Func<bool> until, string what = null)
        {
            for (int i = 0; i < 300 && (i % 10 != 0 || !until()); i++)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
            Assert.True(until(), what);
        }

        /// <summary>Runs the action; the first window of that type that it shows gets the answer.</summary>
        public static void Answer(string window, Action<Form> answer, Action action)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 500 };
            timer.Tick += delegate
            {
                foreach (Form shown in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == window).ToList())
                {
                    timer.Stop();
                    answer(shown);
                }
            };
            timer.Start();
            action();
            timer.Dispose();
        }

        /// <summary>Runs the action, answering the message box that it shows; its text, or null if it showed none.</summary>
        public static string Answer(DialogResult result, Action action)
        {
            string text = null;
            Answer("MessageBoxForm", box =>
            {
                text = (string)Field(box, "msgbox_text");
                box.DialogResult = result;
            }, action);
            return text;
        }
    }
}
