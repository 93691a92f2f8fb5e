using System;
using System.Collections;
using System.Threading;


/// <summary>
/// Counting semaphore in which a negative count is the number of waiting threads. For example, init
/// 1 and three Aquire calls leave -2 with two queued events.
/// </summary>
public class Semaphore
{
	public readonly int init;
	private int count;
	private Mutex mut = new Mutex();
	private Queue waitEvents = new Queue();

	// init with 1 slot
	public Semaphore()
	{
		init = 1;
		count = init;
	}

	// init with specified number of slots
	public Semaphore(int init)
	{
		this.init = init;
		count = init;
	}

	// aquire
	public void Aquire()
	{
		// lock counter
		mut.WaitOne();

		count--;

		// asleep entering threads
		if (count < 0)
		{
			// create new wait event and put it in queue
			AutoResetEvent wait = new AutoResetEvent(false);
			// The wait happens after the mutex is released; an AutoResetEvent set before WaitOne
			// stays signalled, so no wakeup is lost.
			waitEvents.Enqueue(wait);

			// leave sec reg
			mut.ReleaseMutex();

			// wait
			wait.WaitOne();
			wait.Close();
		}
		else
			mut.ReleaseMutex();

	}

	// release
	public void Release()
	{
		// lock counter
		mut.WaitOne();

		// wakeup sleeping entering threads
		if (count < 0)
		{
			// Wakes the longest-waiting thread first.
			AutoResetEvent wait = (AutoResetEvent)waitEvents.Dequeue();
			wait.Set();
		}
		count++;

		mut.ReleaseMutex();
	}
}


/// <summary>
/// Bounded blocking queue: filling counts free slots and empty counts stored items. Enqueue blocks
/// when full, Dequeue when empty.
/// </summary>
public class CPQueue
{
	private Semaphore filling;
	private Semaphore empty;

	/// <summary>
	/// Synchronized because several producers or consumers can be past their semaphore at once.
	/// </summary>
	private Queue queue = Queue.Synchronized(new Queue());

	public CPQueue(int size)
	{
		if (size < 1)
			throw new Exception("Cannot create CSQueue with size<1.");

		filling = new Semaphore(size);
		empty = new Semaphore(0);	
	}

	// Enqueue
	public void Enqueue(object obj)
	{
		filling.Aquire();

		queue.Enqueue(obj);

		empty.Release();
	}

	// Dequeue
	public object Dequeue()
	{
		empty.Aquire();

		object retobj = queue.Dequeue();

		filling.Release();

		return retobj;
	}
}
