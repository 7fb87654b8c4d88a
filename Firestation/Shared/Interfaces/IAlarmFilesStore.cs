/*
 * Store contract for alarm files, addressed by long ids; Set returns a long.
 */
using System.Collections.Generic;
using Firestation.Shared.Models;

namespace Firestation.Shared.Interfaces
{
    public interface IAlarmFilesStore
	{
		IEnumerable<AlarmFile> Get();
		AlarmFile Get(long id);
		void Delete(long id);

		long Set(AlarmFile file);
	}
}
