/*
 * Holds a fee's ID, school ID and student ID as public fields.
 */
namespace RecordImporter
{
    class PowerSchoolFee
    {
        public int ID;
        public int SchoolID;
        public int StudentID;

        public int CreateInPS()
        {
            return 1;
        }
    }
}
