/*
 * Maps the single-column DBVersion table; Version is the key and is stored as given, never
 * generated by the database.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuaveRen.Server.Controller.Data
{
    [Table("DBVersion")]
    public class ControllerDbVersion
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Version { get; set; }
    }
}
