/*
 * Contract for server-backed objects that can be checked for existence, loaded, saved or deleted.
 */
namespace CaldaVel.EFTServices {
        public interface IEFTObject {
            bool Exist();
            void Load();
            void Save();
            void Delete();
        }
   
}
