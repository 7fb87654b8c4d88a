/*
 * Store contract for alarm records; Get takes an optional limit that defaults to -1.
 */
using System.Collections.Generic;
using Firestation.Shared.Models;

namespace Firestation.Shared.Interfaces
{
    public interface IAlarmsStore
    {
        void Delete(AlarmRecord record);

        List<AlarmRecord> Get(int limit = -1);
        long Set(AlarmRecord record);
    }
}
