using Ixvera.ctlrsvc.Persist.Utility;
using Ixvera.IFace.AO;
using Ixvera.IFace.Persisti;
using Ixvera.Proglibs.Dus;
using System;
using System.Threading;

namespace Ixvera.ctlrsvc.Persist.Core
{
	/** \enclass
	\~english
	\brief PersistScheduler class.

	This class manages the periodic task of saving persist to disk.

	\~russian
	\brief Класс PersistScheduler.

	Данный класс управляет периодической задачей сохранения настойчивости на диск.
	*/
	public class PersistScheduler
	{
		/** \~english \brief Is Stopping */
		private bool mStopping = false;

		/** \~english \brief Periodic Timeout */
		private readonly int mPeriodMS;

		/** \~english \brief The scheduler */
		private readonly Timer mScheduler;

		/** \~english \brief Server AO */
		private readonly IActiveObject mServerAO;

		/** \~english \brief Default save */
		private Action<IActiveObject> mDefaultSave;

		/** \~english \brief AO object */
		private readonly IActiveObject mActiveObject =  ActiveObjectFactory.CreateActiveObject();

		/** \~english
		\brief Constructor.
		\details
		Constructor of \c PersistScheduler class.
		\param[in] serverAO Server Active Object.
		\param[in] periodMS Period (msec).
		\param[in] defaultSaveAction Default save.
		\~russian
		\brief Конструктор.
		\param[in] serverAO Активный объект сервера.
		\param[in] periodMS Период (msec).
		\param[in] defaultSaveAction Сохранить по умолчанию.
		 */
		public PersistScheduler(IActiveObject serverAO, int periodMS, Action<IActiveObject> defaultSaveAction)
		{
			// Checks run before the fields are set; the timer is made stopped and begins only in
			// Start.
			Dus.Assert(serverAO != null, "server lock cannot be null");
			Dus.Assert(defaultSaveAction != null, "default save action cannot be null");
			Dus.Assert(periodMS > 0, "scheduler period timeout must be greater than 0 ms");

			mServerAO = serverAO;
			mPeriodMS = periodMS;
			mDefaultSave = defaultSaveAction;

			// Timer callbacks only queue the save on this scheduler's active object, so saves run
			// one at a time on it.
			mScheduler = new Timer(ScheduleSave, null, Timeout.Infinite, Timeout.Infinite);
		}

		/** \~english \brief Schedule save */
		private void ScheduleSave(object state)
		{
			// A tick that fires after Stop has set the flag queues nothing; the lock keeps a tick
			// from queueing its save after Stop's completion marker.
			lock (mScheduler)
			{
				if(!mStopping)
				{
					mActiveObject.Schedule(mDefaultSave, mServerAO);
				}
			}
		}

		/** \~english \brief Start persist scheduler */
		public void Start()
		{
			Dus.Trace2("Starting scheduler with period(ms): " + mPeriodMS);
			// Due time 0 queues the first save at once, then one every period.
			mScheduler.Change(0, mPeriodMS);
		}

		/** \~english \brief Stop persist scheduler */
		public void Stop()
		{
			Dus.Trace2("--> Stopping scheduler timer");
			// Set the flag before halting the timer so a callback already running does not queue
			// more work.
			lock (mScheduler)
			{
				mStopping = true;
			}
			mScheduler.Change(Timeout.Infinite, Timeout.Infinite);

			using(var stopFinished = new AutoResetEvent(false))
			{
				// wait until timer's callback function ScheduleSave() finished
				// so that work of server AO not overlaps with the final save operation
				// performed after the scheduler stops

				mActiveObject.Schedule(() => stopFinished.Set());

				stopFinished.WaitOne();
			}

			Dus.Trace2("<-- Stopped scheduler timer");
		}

		/** \~english \brief Schedule save */
		public void ScheduleSave()
		{
			// Manual saves obey the same stop flag as timer ticks.
			ScheduleSave(null);
		}

		/** \~english \brief Schedule backup */
		public void ScheduleBackupIntern(Action<string> backup, string fileName)
		{
			if (!mStopping)
			{
				mActiveObject.Schedule(backup, fileName);
			}
		}

		/** \~english
		\brief Schedule backup.
		\details
		Schedule persist backup
		\param[in] backup Backup
		\param[in] fileName Filename
		\param[in] resultMonitor Result monitor
		\~russian
		\brief Резервное копирование по расписанию.
		\details
		Резервное копирование настойчивости
		\param[in] backup Резервное копирование
		\param[in] fileName Имя файла
		\param[in] resultMonitor Монитор результатов
		*/
		public void ScheduleBackup(Action<string, IServerOperationMonitor> backup, string fileName,
			IServerOperationMonitor resultMonitor)
		{
			if (!mStopping)
			{
				mActiveObject.Schedule(backup, fileName, resultMonitor);
			}
		}
	}
}
