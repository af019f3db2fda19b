/*
 * Username/password validator that rejects null credentials with ArgumentNullException and
 * otherwise defers to Security.Authenticate, which throws FaultException on failure.
 */
using System;
using System.IdentityModel.Selectors;

#nullable disable
namespace AlriDor.AS.WCF;

public class PasswordValidator : UserNamePasswordValidator
{
  public override void Validate(string userName, string password)
  {
    if (userName == null || password == null)
      throw new ArgumentNullException();
    Security.Authenticate(userName, password);
  }
}
