/*
 * Runs an action after an interval on the platform timer, either once or repeatedly. Each Start
 * adds a TaskWrapper whose RunTask is the timer callback, and the platform timer keeps calling it
 * while it returns true. Stop cannot cancel the platform timer, so it marks every wrapper as not
 * running, and their next tick returns false without running the action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Melderio
{
    public class Timer
    {
        public bool IsRecurring { get; }
        public bool IsRunning => tasks.Any(t => t.IsRunning);

        private readonly List<TaskWrapper> tasks = new List<TaskWrapper>();
        private readonly Action task;
        private readonly TimeSpan interval;

        private class TaskWrapper
        {
            private bool recurring;
            private Action task;

            public bool IsRunning { get; set; }

            public TaskWrapper(Action task, bool isRecurring, bool isRunning)
            {
                this.task = task;
                this.recurring = isRecurring;
                this.IsRunning = isRunning;
            }

            /// <summary>
            /// Example: recurring, 1s interval, Restart at 1.5s. The old wrapper's tick at 2s
            /// returns false and ends, and the new wrapper first runs the action at 2.5s.
            /// </summary>
            public bool RunTask()
            {
                if (IsRunning)
                {
                    task();
                    if (recurring) return true;
                }

                return IsRunning = false;
            }
        }

        public Timer(Action task, TimeSpan interval, bool isRecurring=false, bool start=false)
        {
            this.task = task;
            this.interval = interval;
            this.IsRecurring = isRecurring;

            if (start) Start();
        }

        public void Restart()
        {
            Stop();
            Start();
        }

        public void Start()
        {
            // Start does nothing while any wrapper is running; a one-shot timer can be started
            // again after it has fired.
            if (IsRunning) return;

            var newTask = new TaskWrapper(task, IsRecurring, true);
            tasks.Add(newTask);
            Device.StartTimer(interval, newTask.RunTask);
        }

        public void Stop()
        {
            foreach(TaskWrapper task in tasks)
            {
                task.IsRunning = false;
            }

            tasks.Clear();
        }
    }
}
