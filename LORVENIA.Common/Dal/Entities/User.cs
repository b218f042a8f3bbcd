/*
 * Login account whose Id defaults to a newly generated Guid.
 */
namespace LORVENIA.Common.Dal.Entities;

using System;

public class User
{
    public Guid Id { get; set; } = Guid.NewGuid();
    
    public string Username { get; set; }
    public string PasswordHash { get; set; }
}
