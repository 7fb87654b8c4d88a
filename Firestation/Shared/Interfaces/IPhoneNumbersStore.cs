/*
 * Store contract for saved phone numbers: saving, listing, lookup by phone string, and deletion by
 * record or by id.
 */
using System.Collections.Generic;
using Firestation.Shared.Models;

namespace Firestation.Shared.Interfaces
{
    public interface IPhoneNumbersStore
    {
        long Set(PhoneNumber number);
        List<PhoneNumber> Get();
        PhoneNumber GetByPhone(string phone);
        void Delete(PhoneNumber number);
        void Delete(long id);
    }
}
