#!/usr/bin/env bash
# End-to-end tests: start.sh serves the app on a fresh database, each case posts as a phone does
# (a new session per request unless a cookie jar is named), then stop.sh ends it all.
cd "$(dirname "$0")/.."
bash start.sh || exit 1
trap 'bash stop.sh' EXIT
U=http://127.0.0.1:8480/Account
K=3132333435363738393031323334353637383930
OK='{"Success":true,"Message":"Login Successful","ReturnFlag":'
WRONG='{"Success":false,"Message":"Incorrect Login Details. Please try again.","ReturnFlag":""}'
passed=0 failed=0

# check NAME PATTERN ACTUAL: ACTUAL must match the glob PATTERN
check() { if [[ "$3" == $2 ]]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL $1: got '${3:0:300}'"; fi; }
yubikey() { curl -s ${3:+-b $3 -c $3} -d UserID="$1" -d YubiKeyPassword="$2" $U/LoginYubikey; }
radius() { curl -s ${3:+-b $3 -c $3} -d UserName="$1" -d Password="$2" $U/LoginRADIUS; }
sql() { sqlite3 -cmd '.timeout 5000' run/mobile.db "$1"; }
otp() { echo "${1:-vvcccbhjkrnl}$(head -c 16 /dev/urandom | od -An -tx1 | tr -d ' \n' | tr 0-9a-f cbdefghijklnrtuv)"; }

check "SAML logout URL for option 20" "https://idp.example.local/logout" "$(curl -s $U/QuerySAMLSessionVariables)"
sql "UPDATE SystemSettings SET MobileAuthenticationOption = 0"
check "no SAML logout URL for another option" "" "$(curl -s $U/QuerySAMLSessionVariables)"

sql "UPDATE SystemSettings SET MaintenanceModeUserID = 'admin'"
check "maintenance mode stops YubiKey logins" '*"Maintenance Mode Enabled"*' "$(yubikey totp.user 123456)"
check "maintenance mode stops RADIUS logins" '*"Maintenance Mode Enabled"*' "$(radius bob hello)"
sql "UPDATE SystemSettings SET MaintenanceModeUserID = ''"

check "blank UserID" '*"UserID cannot be blank."*' "$(yubikey '' 123456)"
check "blank password" '*"Password cannot be blank."*' "$(yubikey totp.user '')"
check "unknown UserID" "$WRONG" "$(yubikey ghost 123456)"
check "unknown UserID audited" 1 "$(sql "SELECT COUNT(*) FROM Auditing WHERE UserID = 'ghost' AND Activity = 'Login Attempt Failed'")"
check "unknown UserID alert mailed" "*UserID 'ghost'*" "$(cat /tmp/mobile-login-mail/*.eml)"
check "no secret key" '*"No Secret Key"*' "$(yubikey nosecret.user 123456)"

OTP=$(otp)
check "Yubico OTP, UserID in another case, gets the policy's home page" "$OK\"PasswordLists\"}" "$(yubikey YUBICO.User $OTP)"
check "Yubico OTP login audited" 1 "$(sql "SELECT COUNT(*) FROM Auditing WHERE UserID = 'yubico.user' AND Activity = 'Login Attempt Succeeded'")"
check "Yubico OTP replayed" "$WRONG" "$(yubikey yubico.user $OTP)"
check "Yubico OTP of another key" "$WRONG" "$(yubikey yubico.user $(otp ccccccbbbbbb))"

check "TOTP code of now" "$OK*" "$(yubikey totp.user $(oathtool --totp $K))"
check "TOTP code 3 minutes ahead" "$OK*" "$(yubikey totp.user $(oathtool --totp -N 'now + 3 minutes' $K))"
check "TOTP drift stored" 2 "$(sql "SELECT YubiTOTPClockDrift FROM UserAccounts WHERE UserID || '' = 'totp.user'")"

check "HOTP code two past the stored counter" "$OK*" "$(yubikey hotp.user $(oathtool -c 7 $K))"
check "HOTP counter stored after the match" 8 "$(sql "SELECT YubiHOTPUserCounter FROM UserAccounts WHERE UserID || '' = 'hotp.user'")"
check "HOTP code used again" "$WRONG" "$(yubikey hotp.user $(oathtool -c 7 $K))"

check "RADIUS right password" "$OK\"Home\"}" "$(radius bob hello)"
check "RADIUS wrong password" "$WRONG" "$(radius bob wrong)"
check "RADIUS unknown user name" "$WRONG" "$(radius nobody hello)"
check "RADIUS unknown user name audited" 1 "$(sql "SELECT COUNT(*) FROM Auditing WHERE UserID = 'nobody'")"

JAR=$(mktemp)
yubikey totp.user 000000 $JAR > /dev/null; yubikey totp.user 000001 $JAR > /dev/null
check "third wrong code locks out" '*"Brute Force Lockout."*' "$(yubikey totp.user 000002 $JAR)"
check "fourth wrong code stays locked out" '*"Brute Force Lockout."*' "$(yubikey totp.user 000003 $JAR)"
check "right code when locked out sets no auth cookie" '*"Brute Force Lockout."*-0' "$(yubikey totp.user $(oathtool --totp -N 'now + 3 minutes' $K) $JAR)-$(grep -c AUTH $JAR)"
JAR=$(mktemp)
radius bob wrong1 $JAR > /dev/null; radius bob wrong2 $JAR > /dev/null
check "third wrong RADIUS password locks out" '*"Brute Force Lockout."*' "$(radius bob wrong3 $JAR)"

echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
