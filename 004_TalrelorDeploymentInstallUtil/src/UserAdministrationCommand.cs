/*
 * Implements the UserAdmin command, which reads its action from the second unnamed argument and
 * calls UserAdministration to create or remove the application user and the operators group, or to
 * check a user's credentials. Option names are matched case-insensitively against the Option enum,
 * and DisplayUsage builds its list of choices from the same enum, so a new member shows up in the
 * usage text automatically. DoCommand returns 0 on success and -1 for an unknown option or any
 * exception, which it logs.
 */
using System;
using Talrelor.Deployment.InstallUtil.UserAdmin;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    internal class UserAdministrationCommand : IInstallUtilCommand
    {
        private enum Option
        {
            Undefined,
            CreateGroup,
            CreateUser,
            CreateUserAndGroup,
            RemoveAll,
            Validate,
        }

        /// <summary>
        /// Enum.Parse ignores case, so "createuser" gives CreateUser. It also accepts a numeric
        /// string, so "2" gives CreateUser as well. An unknown name gives Undefined.
        /// </summary>
        private Option GetOption(Args args)
        {
            if (args.UnnamedArgs.Count < 2)
                return Option.Undefined;
            var strOption = args.UnnamedArgs[1]; //[0] is the command/module

            try
            {
                return (Option) Enum.Parse(typeof (Option), strOption, true);
            }
            catch (ArgumentException)
            {
                return Option.Undefined;
            }
        }

        #region IInstallUtilCommand Members

        public string Name
        {
            get { return "UserAdmin"; }
        }

        public int DoCommand(Args args)
        {
            try
            {
                var option = GetOption(args);
                var ua = new UserAdministration();
                switch (option)
                {
                    case Option.Undefined:
                        return -1;

                    // The user is created before the group.
                    case Option.CreateUserAndGroup:
                        ua.CreateApplicationUser();
                        ua.CreateOperatorsGroup();
                        break;

                    case Option.CreateUser:
                        ua.CreateApplicationUser();
                        break;

                    case Option.CreateGroup:
                        ua.CreateOperatorsGroup();
                        break;

                    // Removal follows the same order: first the user, then the group.
                    case Option.RemoveAll:
                        ua.RemoveApplicationUser();
                        ua.RemoveOperatorsGroup();
                        break;

                    case Option.Validate:
                        // The credentials come from named arguments, not from the unnamed
                        // positions the option is read from.
                        ua.ValidateUser(args["user"], args["pass"]);
                        break;

                    default:
                        // This is reached only when a numeric string outside the enum's range was
                        // parsed.
                        throw new ArgumentOutOfRangeException();
                }

                return 0;
            }
            catch (Exception ex)
            {
                Logger.ReportException("ERROR: User/Group operation FAILED.", ex);
                return -1;
            }
        }

        /// <summary>
        /// Only unnamed arguments are counted, so named ones such as user and pass never make the
        /// line invalid.
        /// </summary>
        public bool IsCommandLineOptionsValid(Args args)
        {
            if (args.UnnamedArgs.Count > 2) return false;

            var option = GetOption(args);
            if (option == Option.Undefined)
                return false;

            return true;
        }

        public void DisplayUsage()
        {
            var strOptions = string.Empty;
            foreach (var sOption in Enum.GetNames(typeof (Option)))
            {
                if (
                    sOption.Equals("Undefined", StringComparison.InvariantCultureIgnoreCase))
                    continue;
                // The names are joined with " | ", giving "CreateGroup | CreateUser |
                // CreateUserAndGroup | RemoveAll | Validate".
                strOptions = string.IsNullOrEmpty(strOptions)
                    ? sOption
                    : string.Format("{0} | {1}", strOptions, sOption);
            }

            Console.WriteLine("The syntax of this command is:");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " [ " + strOptions + " ]");
        }
        #endregion
    }
}
